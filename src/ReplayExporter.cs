/*
 * Records the screen for a set number of seconds into a motion-JPEG AVI with stereo sound,
 * splitting the time into fixed slots of 1/Fps seconds. Begin starts the Run coroutine. At each
 * end of frame, Run scales a screen capture to Width×Height and asks the GPU for its pixels. A
 * queued task then completes with JPEG bytes encoded off the main thread. WriteCompleted takes
 * finished tasks in order and writes one image and one slot's share of tapped audio per slot.
 * AviWriter writes the header with zero placeholders that Close patches, so Close has to come
 * after the last WriteFrame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalveZo
{
    /// <summary>
    /// Records what is on the screen for a set length of time and writes it
    /// straight to a video file. Each frame is a JPEG (motion-JPEG in an .avi),
    /// and the game's sound is written alongside it, one frame's worth at a time.
    /// </summary>
    public class ReplayExporter : MonoBehaviour
    {
        /// <summary>
        /// Drives both the slot clock in Run and the AVI frame rate. With a 48000 Hz mixer each
        /// frame carries 48000 / 30 = 1600 samples per channel.
        /// </summary>
        public const int Fps = 30;
        
        /// <summary>
        /// Every capture is blitted to this size, whatever the window size is.
        /// </summary>
        public const int Width = 1280;
        public const int Height = 720;
        const int Quality = 75;

        /// <summary>
        /// When this is not null, it replaces the default Videos\ZalveZo folder.
        /// </summary>
        public static string FolderOverride = null;
        
        /// <summary>
        /// True from Begin until Finish. Begin ignores calls while this is set, so one component
        /// runs one recording at a time.
        /// </summary>
        public bool Busy { get; private set; }
        
        /// <summary>Where the last video that was made was saved.</summary>
        public string LastPath { get; private set; }
        
        /// <summary>
        /// Stored by Begin and invoked by Finish.
        /// </summary>
        Action<bool, string> done;
        /// <summary>
        /// Read at every end of frame in Run. Once it is set, the loop stops, the remaining frames
        /// are not written and the file is deleted.
        /// </summary>
        bool cancelled;
        /// <summary>
        /// Kept so that OnDestroy can stop the coroutine.
        /// </summary>
        Coroutine run;

        /// <summary>
        /// Records the screen for <paramref name="length"/> seconds and reports
        /// back through <paramref name="onDone"/> when the video is finished.
        /// </summary>
        public void Begin(Camera cam, string trackName, float length, Action<bool, string> onDone)
        {
            // A second call during a recording is dropped, and its onDone is never invoked.
            if (Busy) return;
            done = onDone;
            cancelled = false;
            Busy = true;
            // StartCoroutine runs Run up to its first yield at once. The folder and file are
            // therefore created inside this call, and a failure there reaches onDone before Begin
            // returns.
            run = StartCoroutine(Run(cam, trackName, length));
        }

        public void Cancel()
        {
            // Only sets a flag. Run sees it at the next end of frame.
            if (Busy) cancelled = true;
        }

        IEnumerator Run(Camera cam, string trackName, float length)
        {
            // Holds one task per captured slot, in capture order. A task's result is null when the
            // readback or the encoding failed.
            var pending = new Queue<Task<byte[]>>();
            // Holds the newest JPEG that succeeded. It is reused for slots whose capture is
            // missing, not yet ready or failed, so every slot still gets an image.
            byte[] last = null;
            
            // Holds interleaved samples taken from the tap but not yet written, carried over from
            // one frame to the next.
            var audio = new List<float>();
            
            var folder = FolderOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ZalveZo");
            // Strips characters the platform forbids in file names and turns spaces into hyphens,
            // so "Neon Bay/2" becomes "Neon-Bay2".
            var safe = string.Concat(trackName.Split(Path.GetInvalidFileNameChars())).Replace(' ', '-');
            var path = Path.Combine(folder, string.Format("ZalveZo-{0}-{1:yyyyMMdd-HHmmss}.avi", safe, DateTime.Now));
            AviWriter avi;
            // The audio stream is declared as two channels at the mixer rate, matching the stereo
            // mix that WriteCompleted builds.
            try { Directory.CreateDirectory(folder); avi = new AviWriter(path, Width, Height, Fps, AudioSettings.outputSampleRate, 2); }
            catch (Exception e) { Finish(false, "COULDN'T MAKE THE VIDEO  ·  " + e.Message); yield break; }

            // Its Samples list is drained under a lock, and its Channels value tells how those
            // samples are interleaved.
            var tap = cam.gameObject.AddComponent<ListenerTap>();

            // This texture follows the window size, while shot stays fixed at the output size.
            var screen = new RenderTexture(Screen.width, Screen.height, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB);
            var shot = new RenderTexture(Width, Height, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB);

            // GPU readbacks that return upside-down on platforms whose screen is the
            // mirror image of everything else
            bool flip = SystemInfo.graphicsUVStartsAtTop;

            int samplesPerFrame = AudioSettings.outputSampleRate / Fps;
            // Counts the AVI frames written so far, which is also the index of the next slot to
            // fill.
            int written = 0;
            // upToSlot is inclusive. When all is true, every queued task is taken, but only
            // results from tasks that have completed are used.
            void WriteCompleted(int upToSlot, bool all)
            {
                // bounded by how many frames there are to take — not by the flag, which a capture that was
                // told to stop may never set
                while (written <= upToSlot && (last != null || (pending.Count > 0 && (all || pending.Peek().IsCompleted))))
                {
                    while (pending.Count > 0 && (all || pending.Peek().IsCompleted))
                    {
                        var finished = pending.Dequeue();
                        // A task still running when all is true gives null and is dropped, so last
                        // stays on the newest finished image.
                        var done = finished.IsCompleted ? finished.Result : null;
                        if (done != null) last = done;
                    }
                    // Until one capture succeeds nothing is written and written does not advance.
                    // Those slots are filled later once an image exists.
                    if (last == null) break;
                    
                    // Moving the whole backlog out under the lock keeps the tap's holding time
                    // short.
                    lock (tap.Samples) { audio.AddRange(tap.Samples); tap.Samples.Clear(); }
                    var perChannel = Math.Max(1, tap.Channels);
                    // When too few samples were tapped, the rest of channels stays zero, which is
                    // silence. In stereo with 3200 needed and 1000 available, 2200 zeros follow.
                    var needed = Math.Min(audio.Count, samplesPerFrame * perChannel);
                    var channels = new float[samplesPerFrame * perChannel];
                    Array.Copy(audio.ToArray(), channels, needed);
                    audio.RemoveRange(0, needed);
                    // Mixes down to stereo: mono is copied to both sides, and beyond two channels
                    // only the first two are kept.
                    var sound = new float[samplesPerFrame * 2];
                    for (int i = 0; i < samplesPerFrame; i++)
                    {
                        sound[i * 2]     = channels[i * perChannel];
                        sound[i * 2 + 1] = channels[i * perChannel + (perChannel > 1 ? 1 : 0)];
                    }
                    // Writes one video chunk and one sound chunk for each slot.
                    avi.WriteFrame(last, sound);
                    written++;
                }
            }

            // Real time is used, so length counts wall-clock seconds whatever timeScale is.
            float start = Time.realtimeSinceStartup;
            string failed = null;
            int lastSlot = -1;
            bool tooLong = false;

            while (!cancelled)
            {
                // The frame has to be fully rendered before CaptureScreenshotIntoRenderTexture can
                // copy it.
                yield return new WaitForEndOfFrame();

                float elapsed = Time.realtimeSinceStartup - start;
                if (elapsed >= length) break;
                // An elapsed time of 1.05 s gives slot 31. Faster game frames landing in a slot
                // already taken are skipped, while slots passed over by slow frames are filled
                // with last.
                int slot = Mathf.FloorToInt(elapsed * Fps);
                if (slot <= lastSlot) continue;
                lastSlot = slot;
                
                // Checked before capturing. tooLong changes the final message to give the length
                // that was kept.
                if (avi.Full) { tooLong = true; break; }

                try
                {
                    // Windows smaller than 16 px are not captured. The slot still reaches
                    // WriteCompleted and reuses the last image.
                    if (Screen.width >= 16 && Screen.height >= 16)
                    {
                        if (screen.width != Screen.width || screen.height != Screen.height)
                        {
                            screen.Release();
                            screen = new RenderTexture(Screen.width, Screen.height, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB);
                        }
                        
                        ScreenCapture.CaptureScreenshotIntoRenderTexture(screen);
                                        
                        Graphics.Blit(screen, shot);
                        var source = new TaskCompletionSource<byte[]>();
                        // Enqueued before the request, so the queue keeps capture order even when
                        // callbacks and encodes finish out of order.
                        pending.Enqueue(source.Task);
                        AsyncGPUReadback.Request(shot, 0, TextureFormat.RGBA32, req =>
                        {
                            if (req.hasError) { source.SetResult(null); return; }
                            
                            // Copies the data out of the request inside the callback, before the
                            // Task.Run work uses it.
                            var pixels = req.GetData<byte>().ToArray();
                           
                            System.Threading.Tasks.Task.Run(() =>
                            {
                                try
                                {
                                    // flipping and encoding run off the main thread
                                    if (flip) FlipRows(pixels, Width * 4, Height);
                                    // Completing the task with the JPEG is what lets
                                    // WriteCompleted take this slot.
                                    source.SetResult(ImageConversion.EncodeArrayToJPG(pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)Width, (uint)Height, 0, Quality));
                                }
                                catch (Exception) { source.SetResult(null); }
                            });
                        });
                    }
                    // The current slot was only just requested, so only earlier slots are written
                    // now. Any unfinished task stays queued and holds back the ones behind it.
                    WriteCompleted(slot - 1, false);
                }
                catch (Exception e) { failed = e.Message; break; }
            }

            // give the readbacks still in flight up to five seconds to come back
            float give_up = Time.realtimeSinceStartup + 5f;
            while (Exists(pending, task => !task.IsCompleted) && Time.realtimeSinceStartup < give_up) yield return null;
            tap.Recording = false;
            try
            {
                // Writes through lastSlot, leaving lastSlot + 1 frames. Tasks still unfinished
                // after the five-second wait fall back to last.
                if (failed == null && !cancelled) WriteCompleted(lastSlot, true);
                // Close patches the header sizes and disposes the stream, so it runs even after a
                // failure.
                avi.Close();
            }
            catch (Exception e) { if (failed == null) failed = e.Message; }
            Debug.Log("[ZalveZo] Replay video sound: the mixer had " + tap.Channels + " channel(s), written as stereo");
            
            Destroy(tap);
            screen.Release();
            shot.Release();

            if (cancelled)
            {
                // Deletion errors are ignored; the cancelled message is reported either way.
                try { File.Delete(path); } catch (Exception) { }
                Finish(false, "VIDEO CANCELLED");
            }
            else if (failed != null) Finish(false, "COULDN'T MAKE THE VIDEO  ·  " + failed);
            else
            {
                LastPath = path;
                // A lastSlot of 2699 gives 89 seconds, shown as 1:29.
                int seconds = lastSlot / Fps;
                string note = tooLong
                    ? string.Format("VIDEO SAVED: THE FIRST {0}:{1:00}, AS LONG AS ONE FILE GOES", seconds / 60, seconds % 60)
                    : "VIDEO SAVED";
                Finish(true, note + "  ·  VIDEOS\\ZALVEZO\\" + Path.GetFileName(path).ToUpperInvariant());
            }
        }

        /// <summary>
        /// Clears Busy so that Begin accepts a new recording, then tells the caller.
        /// </summary>
        void Finish(bool ok, string message)
        {
            Busy = false;
            run = null;
            Debug.Log("[ZalveZo] Replay video: " + message);
            done?.Invoke(ok, message);
        }

        void OnDestroy()
        {
            // Stops Run at its current yield, so none of its later steps run.
            if (run != null) StopCoroutine(run);
        }

        /// <summary>Whether any task in the queue matches.</summary>
        static bool Exists(Queue<Task<byte[]>> queue, Predicate<Task<byte[]>> match)
        {
            foreach (var task in queue) if (match(task)) return true;
            return false;
        }

        /// <summary>Turns the picture upside down in place, a row at a time.</summary>
        static void FlipRows(byte[] px, int stride, int rows)
        {
            // Swaps row a with row b through a one-row buffer. A height of 720 takes 360 swaps,
            // and an odd row count leaves the middle row in place.
            var row = new byte[stride];
            for (int a = 0, b = rows - 1; a < b; a++, b--)
            {
                Buffer.BlockCopy(px, a * stride, row, 0, stride);
                Buffer.BlockCopy(px, b * stride, px, a * stride, stride);
                Buffer.BlockCopy(row, 0, px, b * stride, stride);
            }
        }
    }

    /// <summary>
    /// Writes a motion-JPEG .avi: every frame is a JPEG of its own, followed by
    /// its sound as 16-bit PCM, with an index at the end. The lengths cannot be
    /// known until the recording is over, so the header leaves room for them and
    /// they are filled in when the file is closed.
    /// </summary>
    public class AviWriter
    {
        readonly FileStream file;
        
        public static long Limit = 1_900_000_000;
        /// <summary>
        /// The current size plus the idx1 block that Close will add (16 bytes per entry plus an
        /// 8-byte header) is compared with Limit. The check runs before a frame is written, so that
        /// frame can still go past Limit.
        /// </summary>
        public bool Full { get { return file.Position + index.Count * 16L + 8 > Limit; } }

        readonly BinaryWriter w;
        readonly int fps;
        readonly int rate;
        readonly int channels;
        /// <summary>
        /// Holds one entry per chunk, with its offset measured from the "movi" tag as idx1 expects.
        /// </summary>
        readonly List<(uint id, uint at, uint length)> index = new List<(uint, uint, uint)>();
        int frames;
        long audioBytes;
        uint largest;
        long riffSize, avihFrames, vidLength, audLength, moviSize;
        long moviStart, avihMaxBytes, vidSuggested;

        public AviWriter(string path, int width, int height, int fps, int rate, int channels)
        {
            this.fps = fps;
            this.rate = rate;
            this.channels = channels;
            
            file = new FileStream(path, FileMode.Create, FileAccess.Write);
            w = new BinaryWriter(file);

            Tag("RIFF");
            // The zero written here is a placeholder that Patch fills in Close.
            riffSize = file.Position; w.Write(0);
            Tag("AVI ");

            Tag("LIST");
            // Patched once both stream lists are written, so the size covers them.
            long headerAt = file.Position; w.Write(0);
            Tag("hdrl");

            Tag("avih");
            // 56 is the avih body size. It is followed by microseconds per frame, 1,000,000 / 30 =
            // 33,333.
            w.Write(56);
            w.Write(1_000_000 / fps);
            avihMaxBytes = file.Position; w.Write(0);           // peak data rate
            // Flag 0x10 marks that the file has an index.
            w.Write(0); w.Write(0x10);                          // no padding, has the index
            avihFrames = file.Position; w.Write(0);
            w.Write(0); w.Write(2);                             // video and sound
            w.Write(0);
            w.Write(width); w.Write(height);
            w.Write(0); w.Write(0); w.Write(0); w.Write(0);

            Tag("LIST");
            long videoAt = file.Position; w.Write(0);
            Tag("strl");
            Tag("strh");
            w.Write(56);
            Tag("vids");
            Tag("MJPG");
            w.Write(0);
            w.Write((ushort)0); w.Write((ushort)0);
            w.Write(0);
            // A scale of 1 and a rate of fps give fps frames per second.
            w.Write(1); w.Write(fps);
            w.Write(0);
            vidLength = file.Position; w.Write(0);
            vidSuggested = file.Position; w.Write(0);
            w.Write(0xFFFFFFFF);                                // default quality
            w.Write(0);
            w.Write((short)0); w.Write((short)0); w.Write((short)width); w.Write((short)height);
            Tag("strf");
            // A 40-byte bitmap header describes 24-bit frames. Its image size is 1280 × 720 × 3 =
            // 2,764,800.
            w.Write(40);
            w.Write(40); w.Write(width); w.Write(height);
            w.Write((ushort)1); w.Write((ushort)24);
            Tag("MJPG");
            w.Write(width * height * 3);
            w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            // Fills the video list size now that its end is known.
            Patch(videoAt);

            Tag("LIST");
            long audioAt = file.Position; w.Write(0);
            Tag("strl");
            Tag("strh");
            w.Write(56);
            Tag("auds");
            w.Write(0);
            w.Write(0);
            w.Write((ushort)0); w.Write((ushort)0);
            w.Write(0);
            // The block size is channels × 2 bytes, 4 in stereo. The rate is bytes per second, so
            // rate divided by scale gives samples per second.
            w.Write(channels * 2); w.Write(rate * channels * 2);
            w.Write(0);
            audLength = file.Position; w.Write(0);
            w.Write(rate * channels * 2);
            w.Write(0xFFFFFFFF);
            w.Write(channels * 2);
            w.Write((short)0); w.Write((short)0); w.Write((short)0); w.Write((short)0);
            Tag("strf");
            w.Write(16);
            // Format 1 is PCM.
            w.Write((ushort)1);
            w.Write((ushort)channels);
            w.Write(rate);
            w.Write(rate * channels * 2);
            w.Write((ushort)(channels * 2));
            w.Write((ushort)16);
            Patch(audioAt);

            Patch(headerAt);
            Tag("LIST");
            moviSize = file.Position; w.Write(0);
            // idx1 offsets are measured from this position, which is the "movi" tag.
            moviStart = file.Position;
            Tag("movi");
        }

        void Tag(string s) { w.Write(System.Text.Encoding.ASCII.GetBytes(s)); }

        /// <summary>
        /// Writes the byte count from just after the 4-byte size field up to the current end. For
        /// at = 100 and end = 160, that is 56.
        /// </summary>
        void Patch(long at)
        {
            long end = file.Position;
            file.Position = at;
            w.Write((uint)(end - at - 4));
            file.Position = end;
        }

        void Chunk(string id, byte[] data, int length)
        {
            uint at = (uint)(file.Position - moviStart);
            Tag(id);
            w.Write(length);
            w.Write(data, 0, length);
            // RIFF chunks are padded to an even length. The pad byte is not counted in the length
            // field.
            if ((length & 1) == 1) w.Write((byte)0);
            // Read as a little-endian uint, the id writes back as the same four ASCII characters.
            index.Add((BitConverter.ToUInt32(System.Text.Encoding.ASCII.GetBytes(id), 0), at, (uint)length));
        }

        public void WriteFrame(byte[] jpeg, float[] samples)
        {
            // "00dc" is stream 0 video and "01wb" is stream 1 sound.
            Chunk("00dc", jpeg, jpeg.Length);
            largest = Math.Max(largest, (uint)jpeg.Length);
            frames++;
            var sound = new byte[samples.Length * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                // Clamps and scales each sample, so 0.5 becomes 16383, stored low byte first.
                short n = (short)(Mathf.Clamp(samples[i], -1f, 1f) * 32767f);
                sound[i * 2] = (byte)n;
                sound[i * 2 + 1] = (byte)(n >> 8);
            }
            Chunk("01wb", sound, sound.Length);
            audioBytes += sound.Length;
        }

        public void Close()
        {
            // Patched before idx1 is written, so the movi list covers only the chunks.
            Patch(moviSize);
            Tag("idx1");
            w.Write(index.Count * 16);
            var video = BitConverter.ToUInt32(System.Text.Encoding.ASCII.GetBytes("00dc"), 0);
            foreach (var (id, at, len) in index)
            {
                w.Write(id);
                // Every video chunk is flagged as a keyframe, since each JPEG stands on its own.
                w.Write(id == video ? 0x10u : 0u);
                w.Write(at);
                w.Write(len);
            }

            // Patched after idx1, so the RIFF size includes the index.
            Patch(riffSize);
            long end = file.Position;
            file.Position = avihFrames; w.Write(frames);
            // The peak rate is estimated as the largest frame times fps.
            file.Position = avihMaxBytes; w.Write((uint)(largest * fps));
            file.Position = vidLength; w.Write(frames);
            file.Position = vidSuggested; w.Write(largest);
            // The audio length is counted in sample frames, which is bytes divided by the block
            // size.
            file.Position = audLength; w.Write((int)(audioBytes / (channels * 2)));
            file.Position = end;
            w.Flush();
            file.Dispose();
        }
    }
}
