/// <summary>Filter on whether the player carries the story potion.</summary>
public enum NavigationPotionRequirement
{
    Any,
    MustHaveStoryPotion,
    MustNotHaveStoryPotion
}
