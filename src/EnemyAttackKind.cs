/// <summary>Range class of an attack slot.</summary>
public enum EnemyAttackKind
{
    Close,
    Medium,
    Far
}
