/*
 * Synthesizes a rotor tone from averaged rotor speed, distributes collective force and body torque
 * over the rotors still working, and records the gimbal view to an MJPEG AVI file. DroneAudio
 * samples drone state on the main thread into volatile fields that the audio thread reads when it
 * fills each buffer. RotorAllocator solves a regularized least-squares problem in a scaled
 * force/torque space, then refines it with bounded coordinate descent when rotor limits clip the
 * first answer. VideoCapture needs Initialize before StartRecording; each eligible LateUpdate
 * renders a copy of the display camera offscreen, JPEG-encodes it and appends it through MjpegAvi,
 * which writes a partial file and renames it only on a successful Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace CalroNia
{
    /// <summary>
    /// Procedural rotor blade noise driven by measured rotor RPM. No recorded clips or generated files.
    /// </summary>
    public sealed class DroneAudio : MonoBehaviour
    {
        public Multirotor Drone;
        int sampleRate = 44100;
        AudioSource source;
        float phase;
        /// <summary>
        /// Volatile because Update writes these on the main thread while OnAudioFilterRead reads
        /// them on the audio thread.
        /// </summary>
        volatile float frequency = 60f;
        volatile float amplitude;

        void Start()
        {
            sampleRate = AudioSettings.outputSampleRate;
            source = gameObject.AddComponent<AudioSource>();
            source.spatialBlend = 0f; source.loop = true; source.volume = 0.16f;
            // Every sample that reaches OnAudioFilterRead is overwritten, so the clip's own
            // content never reaches the output; the looping source only keeps the filter callback
            // running.
            source.clip = AudioClip.Create("Rotor synthesis", 44100, 1, 44100, true);
            source.Play();
        }

        void Update()
        {
            if (Drone == null || Drone.Rotors == null) return;
            float rpm = 0f;
            foreach (var r in Drone.Rotors) rpm += r.rpm;
            rpm /= Drone.Rotors.Length;
            // In VTOL mode the pusher speed is scaled by the pusher-to-lift blade ratio so both
            // produce a comparable blade-pass tone, e.g. 6000 rpm on a 2-blade pusher with 3-blade
            // lift props gives 4000; Max(1, ...) prevents division by zero.
            float cruiseRpm = Drone.Config.IsVtol
                ? Drone.CruiseMotorRpm * Drone.Config.vtol.pusherProp.blades / Mathf.Max(1, Drone.Config.prop.blades) : 0f;
            float displayed = Mathf.Max(rpm, cruiseRpm);
            // Revolutions per second set the pitch: 9000 rpm gives 150 Hz, while anything outside
            // 2700–42000 rpm pins to 45 or 700 Hz.
            frequency = Mathf.Clamp(displayed / 60f, 45f, 700f);
            // Loudness rises linearly to full at 15000 rpm and drops to silence while the drone is
            // stopped or paused.
            amplitude = Drone.Running && !Drone.Paused ? Mathf.Clamp01(displayed / 15000f) : 0f;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            // Frequency is read once per buffer, so a change made during a buffer takes effect
            // from the next one.
            double step = frequency * 2 * Math.PI / sampleRate;
            for (int i = 0; i < data.Length; i += channels)
            {
                phase += (float)step;
                // Wrapping keeps the phase small so float precision does not degrade over a long
                // session.
                if (phase > (float)(2 * Math.PI)) phase -= (float)(2 * Math.PI);
                // The fundamental plus second and third harmonics use weights summing to 1, so the
                // sample never exceeds amplitude in magnitude.
                float sample = (float)(Math.Sin(phase) * .6 + Math.Sin(phase * 2) * .25 + Math.Sin(phase * 3) * .15) * amplitude;
                // Data is interleaved, so the same mono sample is written to every channel of the
                // frame.
                for (int c = 0; c < channels; c++) data[i + c] = sample;
            }
        }
    }

    /// <summary>
    /// Result of Allocate; the achieved values are recomputed from the final forces in physical
    /// units, not taken from the solver.
    /// </summary>
    public sealed class AllocationResult
    {
        public float[] forces;
        public float achievedCollective;
        public Vector3 achievedTorque;
        public bool saturated;
    }

    public static class RotorAllocator
    {
        /// <summary>
        /// Applies one yaw lever and one force limit to every rotor and returns only the per-rotor
        /// forces.
        /// </summary>
        public static float[] Solve(DroneConfig c, bool[] failed, float total, Vector3 torque, float yawLever, float maximum)
        {
            var yawLevers = new float[c.rotorCount]; var maximums = new float[c.rotorCount];
            for (int i = 0; i < yawLevers.Length; i++) { yawLevers[i] = yawLever; maximums[i] = maximum; }
            return Allocate(c, failed, total, torque, yawLevers, maximums).forces;
        }

        public static AllocationResult Allocate(
            DroneConfig c, bool[] failed, float total, Vector3 torque,
            float[] yawLevers, float[] maximum)
        {
            int n = c.rotorCount;
            var E = new double[4, n]; var A = new double[4, 5]; var max = new double[n];
            double maximumYaw = 0;
            for (int i = 0; i < n; i++) maximumYaw = Math.Max(maximumYaw, Math.Abs(yawLevers[i]));
            // Rows are scaled so force and torques are comparable: with a 0.5 m frame the lever
            // term is 0.25 and the roll/pitch rows are multiplied by 8, while the yaw row maps the
            // largest lever to 0.5.
            double radius = Math.Max(.04, c.frameDiameterM * .5);
            double[] scale = { 1, 2 / radius, .5 / Math.Max(.002, maximumYaw), 2 / radius };
            // Rows are collective, torque x, y, z; a negative collective request is treated as
            // zero.
            var desired = new double[] { Math.Max(0, total), torque.x, torque.y, torque.z };
            for (int i = 0; i < 4; i++) desired[i] *= scale[i];
            for (int r = 0; r < n; r++)
            {
                // Failed or zero-limit rotors keep an all-zero column, so the solver gives them no
                // force and descent skips them.
                max[r] = failed != null && failed[r] ? 0 : Math.Max(0, maximum[r]);
                if (max[r] <= 0)
                    continue;
                var p = c.RotorPosition(r) - c.CenterOfMass;
                // Thrust along up at offset p gives torque p × up = (-p.z, 0, p.x); y torque comes
                // only from the reaction yaw, whose sign alternates with rotor index parity.
                E[0, r] = scale[0]; E[1, r] = -p.z * scale[1];
                E[2, r] = ((r % 2 == 0) ? 1 : -1) * yawLevers[r] * scale[2];
                E[3, r] = p.x * scale[3];
            }
            // Small regularization enables a stable no-yaw least-squares solution on failure.
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Builds the 4×4 normal matrix E·Eᵀ; the 1e-9 diagonal keeps it invertible
                    // when a failure leaves a row of E empty.
                    for (int k = 0; k < n; k++) A[i, j] += E[i, k] * E[j, k];
                    if (i == j) A[i, j] += 1e-9;
                }
                // The fifth column is the right-hand side, so elimination solves (E·Eᵀ)λ = desired
                // in place.
                A[i, 4] = desired[i]; 
            }
            // Gauss-Jordan elimination with partial pivoting; a column whose pivot is still near
            // zero after the swap is skipped, and column 4 ends up holding λ.
            for (int col = 0; col < 4; col++)
            {
                int row = col; for (int r = col + 1; r < 4; r++) if (Math.Abs(A[r, col]) > Math.Abs(A[row, col])) row = r;
                for (int i = col; i <= 4; i++) { double t = A[col, i]; A[col, i] = A[row, i]; A[row, i] = t; }
                double p = A[col, col]; if (Math.Abs(p) < 1e-15) continue;
                for (int i = col; i <= 4; i++) A[col, i] /= p;
                for (int r = 0; r < 4; r++) if (r != col) { double f = A[r, col]; for (int i = col; i <= 4; i++) A[r, i] -= f * A[col, i]; }
            }
            var u = new double[n]; bool clamped = false;
            // u = Eᵀλ is the minimum-norm force set meeting the target; each force is clamped to
            // [0, max], and any change above 1e-7 marks the answer as needing refinement.
            for (int r = 0; r < n; r++) { double d = 0; for (int i = 0; i < 4; i++) d += E[i, r] * A[i, 4]; u[r] = Powertrain.Clamp(d, 0, max[r]); clamped |= Math.Abs(u[r] - d) > 1e-7; }
            if (clamped)
            {
                // Residual is the scaled demand not yet met by the clamped forces.
                var residual = (double[])desired.Clone();
                for (int i = 0; i < 4; i++) for (int r = 0; r < n; r++) residual[i] -= E[i, r] * u[r];
                // Projected coordinate descent: each rotor in turn moves to the force that best
                // cancels the residual along its own column, clamped to its bounds, and the
                // residual is updated incrementally; at most 160 sweeps, stopping once no force
                // moves by 1e-8.
                for (int it = 0; it < 160; it++)
                {
                    double delta = 0;
                    for (int r = 0; r < n; r++)
                    {
                        if (max[r] <= 0) continue;
                        double gradient = 0, denominator = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            gradient += E[i, r] * residual[i];
                            denominator += E[i, r] * E[i, r];
                        }
                        if (denominator < 1e-12)
                            continue;
                        double next = Powertrain.Clamp(
                            u[r] + gradient / denominator, 0, max[r]);
                        double step = next - u[r];
                        delta = Math.Max(delta, Math.Abs(step));
                        u[r] = next;
                        for (int i = 0; i < 4; i++) residual[i] -= E[i, r] * step;
                    }
                    if (delta < 1e-8) break;
                }
            }
            var result = new AllocationResult { forces = new float[n] };
            for (int r = 0; r < n; r++)
            {
                float f = (float)u[r];
                result.forces[r] = f;
                result.achievedCollective += f;
                // Recomputed with the same cross product and parity yaw sign as the matrix rows (r
                // & 1 equals r % 2 for non-negative r), but unscaled.
                result.achievedTorque += Vector3.Cross(
                    c.RotorPosition(r) - c.CenterOfMass, Vector3.up * f)
                    + Vector3.up * (((r & 1) == 0 ? 1 : -1) * yawLevers[r] * f);
            }
            // Saturated means the forces miss the request by more than 0.001 in collective or 1e-4
            // in torque, which includes limits reached during descent.
            result.saturated = Math.Abs(result.achievedCollective - total) > .001f
                || (result.achievedTorque - torque).magnitude > 1e-4f;
            return result;
        }
    }

    /// <summary>Gimbal-view JPEG AVI recorder.</summary>
    [DefaultExecutionOrder(150)]
    sealed class VideoCapture : MonoBehaviour
    {
        CalroNiaBootstrap app;
        Camera gimbalCamera;
        RenderTexture frameBuffer;
        Texture2D frameImage;
        MjpegAvi stream;
        string outputPath;
        /// <summary>
        /// Unscaled time when the next frame is due; zero makes the first eligible frame capture at
        /// once.
        /// </summary>
        double nextFrame;
        /// <summary>
        /// Recording is true exactly while a stream exists; Stop clears it first.
        /// </summary>
        internal bool Recording { get { return stream != null; } }
        internal int Frames { get { return stream?.Frames ?? 0; } }
        internal int FrameRate { get; private set; }

        internal void Initialize(CalroNiaBootstrap owner)
        {
            app = owner;
        }

        internal void StartRecording(string destination)
        {
            // Every guard throws before anything is allocated, so a refused start leaves no
            // resources behind.
            if (!app.HasFullAccess || app.ActivationOpen)
                throw new InvalidOperationException(Loc.T("Доступно после активации"));
            if (Recording)
                throw new InvalidOperationException(Loc.T("Запись уже идёт."));
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                throw new InvalidOperationException(Loc.T("Для записи видео нужен видеовыход."));

            // Resolution and rate follow the graphics preset: Low 640×360 at 12 fps, Detailed
            // 1280×720 at 20 fps, otherwise 960×540 at 15 fps.
            int width = app.Graphics == GraphicsPreset.Low ? 640
                : app.Graphics == GraphicsPreset.Detailed ? 1280 : 960;
            int height = width * 9 / 16;
            FrameRate = app.Graphics == GraphicsPreset.Detailed ? 20
                : app.Graphics == GraphicsPreset.Low ? 12 : 15;
            outputPath = destination;
            try
            {
                frameBuffer = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                if (!frameBuffer.Create())
                    throw new IOException(Loc.T("Не удалось создать буфер видеозаписи."));
                frameImage = new Texture2D(width, height, TextureFormat.RGB24, false);
                var cameraOwner = new GameObject("Gimbal recording camera");
                gimbalCamera = cameraOwner.AddComponent<Camera>();
                // Disabled so the camera renders only on the explicit Render call in LateUpdate.
                gimbalCamera.enabled = false;
                stream = new MjpegAvi(destination, width, height, FrameRate);
                nextFrame = 0;
            }
            catch
            {
                // Stop(false) releases whatever was created before the failure and discards any
                // partial file before rethrowing.
                Stop(false);
                throw;
            }
        }

        void LateUpdate()
        {
            // Frames are taken only while flying unpaused in gimbal view with the menu closed;
            // skipped time is not recorded, so those stretches play back to back.
            if (!Recording || app.MenuOpen || !app.Drone.Running || app.Drone.Paused
                || app.View.View != FlightView.Gimbal)
                return;
            double now = Time.unscaledTimeAsDouble;
            if (now < nextFrame)
                return;
            // Keeps a steady cadence when on time and skips ahead when late: at 20 fps with
            // nextFrame 10.00, now 10.02 gives 10.05, while now 10.30 gives 10.30 and then 10.35.
            nextFrame = Math.Max(now, nextFrame + 1.0 / FrameRate);
            if (nextFrame == now)
                nextFrame += 1.0 / FrameRate;
            RenderTexture previous = RenderTexture.active;
            try
            {
                Camera display = app.View.GetComponent<Camera>();
                // Copies every setting from the display camera, then overrides target, viewport,
                // aspect and MSAA so the image fits the fixed 16:9 buffer whatever the screen
                // shape.
                gimbalCamera.CopyFrom(display);
                gimbalCamera.enabled = false;
                gimbalCamera.targetTexture = frameBuffer;
                gimbalCamera.rect = new Rect(0, 0, 1, 1);
                gimbalCamera.aspect = 16f / 9f;
                gimbalCamera.allowMSAA = false;
                gimbalCamera.ResetProjectionMatrix();
                gimbalCamera.transform.SetPositionAndRotation(
                    display.transform.position, display.transform.rotation);
                gimbalCamera.Render();
                // ReadPixels reads from the active render texture, so the buffer is made active
                // for the read and the previous target restored.
                RenderTexture.active = frameBuffer;
                frameImage.ReadPixels(
                    new Rect(0, 0, frameBuffer.width, frameBuffer.height), 0, 0, false);
                RenderTexture.active = previous;
                stream.WriteFrame(frameImage.EncodeToJPG(76));
                // At the size limit a mission-scheduled recording is discarded and reported as
                // failed; a manual one is saved and the user told.
                if (stream.Full)
                {
                    bool scheduled = app.Missions.IsVideoRecording;
                    Stop(!scheduled);
                    if (scheduled)
                        app.Missions.VideoFailed();
                    else app.UI.Notify(Loc.T("Достигнут предел размера видео. Файл сохранён."));
                }
            }
            catch (Exception exception)
            {
                RenderTexture.active = previous;
                // A close failure is only logged so the mission and user are still notified of the
                // original error.
                try { Stop(false); }
                catch (Exception closeException) { Debug.LogWarning(closeException.Message); }
                app.Missions.VideoFailed();
                app.UI.Notify(Loc.T("Ошибка записи видео: ") + exception.Message);
            }
            finally
            {
                RenderTexture.active = previous;
            }
        }

        /// <summary>
        /// Returns the output path only when the file was completed and renamed, otherwise null;
        /// the camera object and textures are always freed.
        /// </summary>
        internal string Stop(bool save)
        {
            MjpegAvi finishing = stream;
            stream = null;
            try
            {
                return finishing != null && finishing.Close(save) ? outputPath : null;
            }
            finally
            {
                outputPath = null;
                if (gimbalCamera != null) Destroy(gimbalCamera.gameObject);
                if (frameImage != null) Destroy(frameImage);
                if (frameBuffer != null)
                {
                    frameBuffer.Release();
                    Destroy(frameBuffer);
                }
                gimbalCamera = null;
                frameImage = null;
                frameBuffer = null;
            }
        }

        void OnDestroy()
        {
            if (!Recording)
                return;
            // A recording still running when the component is destroyed is saved; IO errors are
            // logged instead of thrown.
            try { Stop(true); }
            catch (IOException error) { Debug.LogWarning(error.Message); }
        }
    }

    /// <summary>MJPEG AVI writer using a partial file that is renamed once complete.</summary>
    sealed class MjpegAvi
    {
        readonly BinaryWriter writer;
        readonly string file, partial;
        /// <summary>
        /// One entry per frame: chunk offset measured from the movi fourcc and the JPEG length,
        /// written to idx1 on Close.
        /// </summary>
        readonly List<(uint offset, uint size)> index = new List<(uint, uint)>();
        /// <summary>
        /// Stream positions of size and count placeholders, patched once the final values are
        /// known.
        /// </summary>
        readonly long riff, frameCount, streamLength, movieList, indexBase;
        public int Frames { get { return index.Count; } }
        /// <summary>
        /// Stops near 1.8e9 bytes, keeping the file below the 2^31 range of the signed sizes End
        /// writes.
        /// </summary>
        public bool Full { get { return writer.BaseStream.Position >= 1800000000L; } }

        public MjpegAvi(string path, int width, int height, int fps)
        {
            file = path; partial = path + ".partial";
            // The target folder is created first, so a path in a new directory works.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            writer = new BinaryWriter(new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None));
            try
            {
                riff = Begin("RIFF");
                FourCc("AVI ");
                long list = Begin("LIST");
                FourCc("hdrl");
                long avih = Begin("avih");
                // Microseconds per frame by integer division: 20 fps gives 50000, 12 fps gives
                // 83333.
                writer.Write(1000000 / fps); writer.Write(0); writer.Write(0); writer.Write(16);
                frameCount = writer.BaseStream.Position; writer.Write(0); // total frames
                writer.Write(0); writer.Write(1); writer.Write(width * height * 3);
                writer.Write(width); writer.Write(height); for (int i = 0; i < 4; i++) writer.Write(0);
                End(avih);
                long strl = Begin("LIST");
                FourCc("strl");
                long strh = Begin("strh");
                FourCc("vids"); FourCc("MJPG"); writer.Write(0); writer.Write(0); writer.Write(0);
                // Scale 1 with rate fps gives fps frames per second.
                writer.Write(1); writer.Write(fps); writer.Write(0);
                streamLength = writer.BaseStream.Position; writer.Write(0); // video frames
                writer.Write(width * height * 3); writer.Write(-1); writer.Write(0);
                writer.Write((short)0); writer.Write((short)0); writer.Write((short)width); writer.Write((short)height);
                End(strh);
                long strf = Begin("strf");
                // A 40-byte bitmap header: width, height, one plane, 24 bits, MJPG compression.
                writer.Write(40); writer.Write(width); writer.Write(height);
                writer.Write((short)1); writer.Write((short)24); FourCc("MJPG");
                writer.Write(width * height * 3); for (int i = 0; i < 4; i++) writer.Write(0);
                End(strf); End(strl); End(list);
                movieList = Begin("LIST");
                // Offsets recorded in idx1 are relative to this position, so the first frame right
                // after "movi" sits at offset 4.
                indexBase = writer.BaseStream.Position;
                FourCc("movi");
            }
            catch
            {
                // A failed header write closes the stream and deletes the partial file, so nothing
                // is left on disk.
                writer.Dispose();
                File.Delete(partial);
                throw;
            }
        }

        public void WriteFrame(byte[] jpeg)
        {
            if (jpeg == null || jpeg.Length == 0) throw new IOException(Loc.T("Пустой видеокадр."));
            // The offset is taken before the chunk header is written, so it points at the 00dc
            // fourcc.
            index.Add(((uint)(writer.BaseStream.Position - indexBase), (uint)jpeg.Length));
            FourCc("00dc"); writer.Write(jpeg.Length); writer.Write(jpeg);
            // RIFF chunks must have even length; the pad byte is not counted in the size field.
            if ((jpeg.Length & 1) != 0) writer.Write((byte)0);
        }

        /// <summary>
        /// Discarding or having no frames returns false and the finally block deletes the partial
        /// file; otherwise the movi list is closed, an idx1 entry with flag 16 written per frame,
        /// the RIFF size and frame counts patched, and the file renamed only after the writer is
        /// disposed.
        /// </summary>
        public bool Close(bool save)
        {
            bool completed = false;
            try
            {
                using (writer)
                {
                    if (!save || Frames == 0)
                        return false; // Temporary file removed in finally.
                    End(movieList);
                    long idx = Begin("idx1");
                    foreach (var entry in index)
                    {
                        FourCc("00dc"); writer.Write(16); writer.Write(entry.offset); writer.Write(entry.size);
                    }
                    End(idx); End(riff);
                    WriteAt(frameCount, Frames);
                    WriteAt(streamLength, Frames);
                }
                File.Move(partial, file);
                completed = true;
                return true;
            }
            finally
            {
                // Any exception during finishing or renaming leaves completed false, so the
                // partial file is removed while the exception propagates.
                if (!completed)
                    File.Delete(partial);
            }
        }

        void FourCc(string text) { writer.Write(Encoding.ASCII.GetBytes(text)); }
        /// <summary>
        /// Writes the fourcc and a zero size placeholder, returning the placeholder's offset for
        /// End.
        /// </summary>
        long Begin(string name) { FourCc(name); long size = writer.BaseStream.Position; writer.Write(0); return size; }
        /// <summary>
        /// The size counts bytes after the 4-byte size field; checked throws OverflowException
        /// beyond int range.
        /// </summary>
        void End(long sizeOffset) { WriteAt(sizeOffset, checked((int)(writer.BaseStream.Position - sizeOffset - 4))); }
        void WriteAt(long offset, int value)
        {
            // Restoring the position lets appending continue after the patch.
            long position = writer.BaseStream.Position;
            writer.BaseStream.Position = offset; writer.Write(value);
            writer.BaseStream.Position = position;
        }
    }
}
