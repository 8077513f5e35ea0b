/*
 * Creates the game's audio data asset and a TextMeshPro font asset in code and registers them with
 * Resources under the paths the game loads them from, so Resources.Load returns them. Register has
 * to run before any scene asks for these assets; GameScenes.RegisterAll calls it ahead of
 * registering the scenes. CreateAudioData fills each clip field of GameAudioData through Clips,
 * which creates numbered mono clips of a given length at one fixed sample rate with no samples
 * written.
 */
using TMPro;
using UnityEngine;

namespace Example
{
    /// <summary>The assets the game loads through Resources, registered as the build would ship them.</summary>
    public static class GameAssets
    {
        /// <summary>
        /// These strings must equal the paths passed to Resources.Load; AudioRig loads the audio
        /// data through AudioDataPath.
        /// </summary>
        public const string AudioDataPath = "Audio/GameAudioData";
        public const string ContinueHintFontPath = "Fonts & Materials/Roboto-Bold SDF";

        /// <summary>
        /// Every clip uses this rate, so a length in seconds becomes a sample count: 0.3 s gives
        /// 13230 samples.
        /// </summary>
        private const int SampleRate = 44100;

        public static void Register()
        {
            Resources.RegisterForHost(AudioDataPath, CreateAudioData());
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            // The font asset gets the same name as the last part of its load path.
            font.name = "Roboto-Bold SDF";
            Resources.RegisterForHost(ContinueHintFontPath, font);
        }

        /// <summary>
        /// The game's audio data asset with its inspector defaults; every clip set holds blank clips named after
        /// the sound they stand for (two variants where the game picks one at random).
        /// </summary>
        private static GameAudioData CreateAudioData()
        {
            var data = ScriptableObject.CreateInstance<GameAudioData>();
            data.name = "GameAudioData";

            // Count 2 gives two clips, player_footstep_01 and player_footstep_02, each 0.3 s long.
            data.playerFootsteps = Clips("player_footstep", 2, 0.3f);
            data.playerCrossbowShots = Clips("player_crossbow_shot", 2, 0.5f);
            data.playerArrowImpacts = Clips("player_arrow_impact", 2, 0.4f);
            data.playerHits = Clips("player_hit", 2, 0.4f);
            data.playerDeath = Clips("player_death", 1, 1.5f);
            data.healingPotionUse = Clips("healing_potion_use", 1, 0.8f);
            data.stealthStart = Clips("stealth_start", 1, 0.6f);
            data.stealthEnd = Clips("stealth_end", 1, 0.6f);

            data.humanoidFootsteps = Clips("humanoid_footstep", 2, 0.3f);

            data.skeletonFootsteps = Clips("skeleton_footstep", 2, 0.3f);
            data.skeletonAttacks = Clips("skeleton_sword_swing", 2, 0.5f);
            data.skeletonCrossbowShots = Clips("skeleton_crossbow_shot", 1, 0.5f);
            data.skeletonHits = Clips("skeleton_hit", 2, 0.4f);
            data.skeletonDeath = Clips("skeleton_death", 1, 1.2f);

            data.slimeFootsteps = Clips("slime_squelch", 2, 0.3f);
            data.slimeAttacks = Clips("slime_attack", 1, 0.5f);
            data.slimeHits = Clips("slime_hit", 2, 0.4f);
            data.slimeDeath = Clips("slime_death", 1, 1f);

            data.enemyFootsteps = Clips("enemy_footstep", 2, 0.3f);
            data.enemyMeleeAttacks = Clips("enemy_melee_attack", 2, 0.5f);
            data.enemyRangedAttacks = Clips("enemy_ranged_attack", 1, 0.5f);
            data.enemyHits = Clips("enemy_hit", 2, 0.4f);
            data.enemyDeath = Clips("enemy_death", 1, 1.2f);

            data.magicShots = Clips("magic_shot", 2, 0.6f);
            data.magicImpacts = Clips("magic_impact", 1, 0.6f);
            data.chargedExplosions = Clips("charged_explosion", 1, 1f);

            data.bossAttacks = Clips("boss_attack", 2, 0.8f);
            data.bossHits = Clips("boss_hit", 2, 0.5f);
            data.bossDeath = Clips("boss_death", 1, 2f);

            data.finalShadowFootsteps = Clips("shadow_footstep", 2, 0.3f);
            data.finalShadowArrowShots = Clips("shadow_arrow_shot", 1, 0.5f);
            data.finalShadowChargedShots = Clips("shadow_charged_shot", 1, 0.8f);
            data.finalShadowArrowImpacts = Clips("shadow_arrow_impact", 1, 0.4f);
            data.finalShadowChargedImpacts = Clips("shadow_charged_impact", 1, 0.8f);
            data.finalShadowHits = Clips("shadow_hit", 2, 0.5f);
            data.finalShadowDeath = Clips("shadow_death", 1, 2f);

            data.uiHover = Clips("ui_hover", 1, 0.1f);
            data.uiClick = Clips("ui_click", 1, 0.15f);
            data.uiBack = Clips("ui_back", 1, 0.15f);
            data.dialogueOpen = Clips("dialogue_open", 1, 0.4f);
            data.dialogueAdvance = Clips("dialogue_advance", 1, 0.2f);
            data.dialogueClose = Clips("dialogue_close", 1, 0.4f);
            data.dialogueTyping = Clips("dialogue_typing", 2, 0.05f);
            data.gameSaved = Clips("game_saved", 1, 1f);
            data.gameOver = Clips("game_over", 1, 3f);
            return data;
        }

        private static AudioClip[] Clips(string baseName, int count, float seconds)
        {
            var clips = new AudioClip[count];
            for (int i = 0; i < count; i++)
            {
                // Names use a two-digit index starting at 01. Lengths are rounded to whole
                // samples: 0.05 s gives RoundToInt(2205) = 2205 and 1.5 s gives 66150, always one
                // channel and not streamed. A count of 0 returns an empty array.
                clips[i] = AudioClip.Create(baseName + "_" + (i + 1).ToString("00"), Mathf.RoundToInt(seconds * SampleRate), 1, SampleRate, false);
            }

            return clips;
        }
    }
}
