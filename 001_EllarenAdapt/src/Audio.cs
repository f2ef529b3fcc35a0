/*
 * Holds the loaded sound effects and music and gates playback behind the sound and music switches;
 * setting musicOn immediately starts or stops the song.
 */
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace Ellaren.Adapt {

    public static class Audio {
        public static SoundEffect
            click,
            pistol,
            shotgun,
            bulletHit,

            healing,
            pain,
            speedBoost,
            teleport,
            turretDeployed,
            swordAttack;

        public static Song
            backgroundMusic;

        /// <summary>
        /// Plays nothing while soundOn is false.
        /// </summary>
        public static void Play(SoundEffect effect) {
            if (soundOn) {
                effect.Play();
            }
        }

        /// <summary>
        /// Loops the song at 40% volume when music is on, and stops the media player otherwise.
        /// </summary>
        public static void PlayMusic() {
            if (_musicOn) {
                MediaPlayer.IsRepeating = true;
                MediaPlayer.Volume = 0.4f;
                MediaPlayer.Play(backgroundMusic);
            } else {
                MediaPlayer.Stop();
            }
        }

        private static bool _musicOn = true;
        public static bool musicOn {
            get {
                return _musicOn;
            }
            set {
                _musicOn = value;
                PlayMusic();
            }
        }

        public static bool soundOn = true;
    }

}
