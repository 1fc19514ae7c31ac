using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalveZo.Tests
{
    public class SoundTests
    {
        /// <summary>The menu sounds are made in code: -neonMenuSounds writes each clip as it was made.</summary>
        [Fact]
        public void EveryMenuSoundIsMadeAndIsNotSilent()
        {
            var game = new Game();
            string folder = Path.Combine(game.Home, "sounds");
            game.Run("-neonMenuSounds " + folder, "wait 1", "quit");
            string[] names = { "MenuMove", "MenuChange", "MenuConfirm", "MenuBack", "MenuDenied", "MenuTab", "MenuStart" };
            foreach (string name in names)
            {
                string file = Path.Combine(folder, name + ".wav");
                Assert.True(File.Exists(file), name + " not written:\n" + game);
                byte[] wav = File.ReadAllBytes(file);
                int samples = BitConverter.ToInt32(wav, 40) / 2;
                Assert.True(samples > 1000, name + " has " + samples + " samples");
                int peak = Enumerable.Range(0, samples).Max(i => Math.Abs((int)BitConverter.ToInt16(wav, 44 + i * 2)));
                Assert.True(peak > 3000, name + " is silent (peak " + peak + ")");
            }
        }

        /// <summary>-neonRecordStartup writes what reaches the listener: the title's ten seconds of sound, not silence.</summary>
        [Fact]
        public void TheStartupRecordingHoldsTheTitlesSound()
        {
            var game = new Game();
            string file = Path.Combine(game.Home, "startup.wav");
            game.Run("-neonRecordStartup " + file);
            byte[] wav = File.ReadAllBytes(file);
            int samples = BitConverter.ToInt32(wav, 40) / 2, channels = BitConverter.ToInt16(wav, 22), rate = BitConverter.ToInt32(wav, 24);
            Assert.Equal(10.0, samples / (double)(channels * rate), 2);
            int peak = Enumerable.Range(0, samples).Max(i => Math.Abs((int)BitConverter.ToInt16(wav, 44 + i * 2)));
            Assert.True(peak > 1000, "the startup recording is silent (peak " + peak + "):\n" + game);
        }
    }
}
