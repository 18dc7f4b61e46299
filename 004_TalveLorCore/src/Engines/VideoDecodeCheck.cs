/*
 * Checks whether hardware H.264 decoding yields the same pixels as software decoding. Run starts
 * RunCore on a long-running task under a timeout. RunCore extracts the embedded clip to a temp
 * file, starts Media Foundation, decodes the clip once with DXVA disabled and once through a
 * Direct3D 11 device manager, and hands both per-frame hash lists to Judge. Both paths force NV12
 * output and feed each frame to Hash, so equal frames give equal 64-bit values. Judge is pure: it
 * turns the two lists, the GPU flag and a reason string into a VideoDecodeResult.
 */
using System.Runtime.InteropServices;

namespace TalveLor.Core.Engines;

/// <summary>H.264 디코딩을 하드웨어로 풀었을 때 소프트웨어와 같은 값이 나오는지 본다.</summary>
/// <param name="Measured">기준 영상과 하드웨어 경로 양쪽을 모두 풀었는가.</param>
/// <param name="Hardware">Media Foundation이 그래픽카드로 디코딩했는가(소프트웨어로 떨어지면 거짓).</param>
/// <param name="Frames">비교한 프레임 수.</param>
/// <param name="Mismatched">값이 다른 프레임 수.</param>
public sealed record VideoDecodeResult(
    bool Measured,
    bool Hardware,
    int Frames,
    int Mismatched,
    string Note)
{
    /// <summary>
    /// A pass needs every part: both decodes ran, at least one frame came from a GPU texture, there
    /// was at least one frame, and no frame differed. A timeout or a setup failure leaves Measured
    /// false, so it fails here.
    /// </summary>
    public bool Matched => Measured && Hardware && Frames > 0 && Mismatched == 0;
}

/// <summary>
/// H.264 하드웨어 디코딩 점검.
///
/// 내장 영상을 소프트웨어 디코더와 그래픽카드로 각각 풀고, 네이티브 NV12 프레임을 어떤 변환도
/// 거치지 않고 FNV-1a로 묶어 두 결과를 프레임마다 비교한다 — 표현 차가 아니라 실제 픽셀 값이
/// 맞는지를 본다.
///
/// 하드웨어 경로는 MF_SOURCE_READER_D3D_MANAGER로 Direct3D 11 디바이스를 건네고, 디바이스에는
/// 멀티스레드 보호를 건다.
/// </summary>
public static class VideoDecodeCheck
{
    /// <summary>프로그램에 심은 640×360 점검용 영상 자료.</summary>
    public const string ClipResource = "TalveLor.video-check.mp4";

    /// <summary>
    /// Both paths hash only this visible area, so padding columns or rows beyond it in either
    /// buffer do not affect the comparison.
    /// </summary>
    private const int ClipWidth = 640;
    private const int ClipHeight = 360;
    private const uint FirstVideoStream = 0xFFFFFFFC;
    private const uint ReaderError = 0x1;
    private const uint ReaderEndOfStream = 0x2;
    /// <summary>
    /// Caps how many frames ReadAll hashes per decode, so a longer clip is compared only over its
    /// first 300 frames.
    /// </summary>
    private const int MaxFrames = 300;

    #region 값 합의 (순수 계산 — 여기가 이 모듈의 판정 본체)

    /// <summary>
    /// Checks run in order: missing reference list, then missing hardware list, then software
    /// fallback, and the earliest failure wins. Why is appended only in the first two notes. Frames
    /// is the software count: with 300 software and 298 hardware hashes and one differing shared
    /// frame, differ is 2 + 1 = 3 and the note reports 3 of 300.
    /// </summary>
    public static VideoDecodeResult Judge(
        IReadOnlyList<ulong>? software,
        IReadOnlyList<ulong>? hardware,
        bool hardwareUsed,
        string? why)
    {
        if (software is null || software.Count == 0)
            return new VideoDecodeResult(false, false, 0, 0,
                why is null ? "기준 영상을 풀지 못했습니다" : "기준 영상을 풀지 못했습니다 — " + why);
        if (hardware is null || hardware.Count == 0)
            return new VideoDecodeResult(false, false, 0, 0,
                why is null ? "하드웨어 디코더를 쓰지 못했습니다" : "하드웨어 디코더를 쓰지 못했습니다 — " + why);

        var total = software.Count;
        // Both lists exist at this point, so Frames still reports the reference count even though
        // the run is not counted as measured.
        if (!hardwareUsed)
            return new VideoDecodeResult(false, false, total, 0,
                "그래픽카드가 아니라 소프트웨어로 풀렸습니다");

        // 파일이 같으므로 프레임 수가 다르면 매치가 어긋난 것 — 그것도 값 차이로 친다.
        var shared = Math.Min(software.Count, hardware.Count);
        var differ = Math.Abs(software.Count - hardware.Count);
        for (var i = 0; i < shared; i++)
            if (software[i] != hardware[i]) differ++;

        return new VideoDecodeResult(true, true, total, differ,
            differ == 0
                ? $"H.264 {total}프레임을 그래픽카드로 풀어 값이 모두 맞았습니다"
                : $"H.264 {total}프레임 가운데 {differ}프레임의 값이 달랐습니다");
    }

    // FNV-1a 64비트. Y 평면과 UV 평면을 차례로 섞는다.
    internal static ulong Hash(nint data, int pitch, int width, int height, int planeHeight)
    {
        // One row buffer is reused. Marshal.Copy pulls exactly width bytes per scanline, so pitch
        // padding past the visible width is skipped.
        var row = new byte[width];
        // This is the standard FNV-1a 64-bit offset basis. Each byte is XORed in and then
        // multiplied by the FNV prime, so byte order changes the result.
        ulong h = 0xCBF29CE484222325;
        void Mix(nint at, int rows)
        {
            for (var y = 0; y < rows; y++)
            {
                Marshal.Copy((nint)(at + y * pitch), row, 0, width);
                foreach (var b in row) { h = (h ^ b) * 0x100000001B3; }
            }
        }

        Mix(data, height);                       // Y 평면
        // NV12 keeps interleaved UV after the full Y plane, starting planeHeight rows in, and
        // planeHeight may exceed the visible height. Half as many rows, each width bytes, carry
        // both chroma channels at half resolution.
        Mix(data + pitch * planeHeight, height / 2);  // UV 평면

        return h;
    }

    #endregion

    #region 실행

    /// <summary>
    /// The first check throws if the token is already cancelled. Later cancellation inside RunCore
    /// raises OperationCanceledException, which the worker's catch turns into a result whose note
    /// carries that type name. OutOfMemoryException is not caught, so it faults the task and
    /// task.Wait rethrows it inside an AggregateException.
    /// </summary>
    public static VideoDecodeResult Run(int adapterIndex, CancellationToken ct, TimeSpan? timeout = null)
    {
        ct.ThrowIfCancellationRequested();

        VideoDecodeResult? earlier = null;
        // LongRunning asks for a dedicated thread. CancellationToken.None keeps the task from
        // being skipped before it starts, so the body runs and sets earlier when it completes.
        var task = Task.Factory.StartNew(() =>
        {
            try { earlier = RunCore(adapterIndex, ct); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { earlier = Judge(null, null, false, ex.GetType().Name); }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        // 시간을 넘기면 결과 없음으로 낸다.
        if (!task.Wait(timeout ?? TimeSpan.FromSeconds(30)))
            return new VideoDecodeResult(false, false, 0, 0, "영상 디코딩이 시간 안에 끝나지 않았습니다");

        // Falls back to the generic reference-failure result if the worker finished without
        // setting earlier.
        return earlier ?? Judge(null, null, false, null);
    }

    private static VideoDecodeResult RunCore(int adapterIndex, CancellationToken ct)
    {
        // 자료는 임시 파일로 풀어 둔다 — MFCreateSourceReaderFromURL이 경로를 받기 때문이다.
        // 끝나면 곧장 지운다.
        var path = Path.Combine(Path.GetTempPath(), "talvelor-video-" + Guid.NewGuid().ToString("N") + ".mp4");
        try
        {
            // The inner using closes the resource stream and the temp file when this block ends,
            // before Media Foundation opens the path.
            using (var res = typeof(VideoDecodeCheck).Assembly.GetManifestResourceStream(ClipResource))
            {
                if (res is null) return Judge(null, null, false, "영상 자료가 없습니다");
                using var file = File.Create(path);
                res.CopyTo(file);
            }

            // Any nonzero return ends the check with the HRESULT in hex. The finally below pairs
            // each successful startup with one MFShutdown.
            var started = MFStartup(0x00020070, 1);
            if (started != 0) return Judge(null, null, false, $"미디어 기능을 쓸 수 없습니다(0x{started:X8})");
            try
            {
                // The reference decode runs first. If it yields nothing, the hardware path is not
                // tried and only the software reason is reported.
                var software = DecodeSoftware(path, ct, out var softwareWhy);
                if (software is null) return Judge(null, null, false, softwareWhy);
                var hardware = DecodeHardware(path, adapterIndex, ct, out var used, out var hardwareWhy);
                // hardwareWhy reaches the note only when the hardware list is null or empty; a
                // partial list from a mid-stream error is simply compared.
                return Judge(software, hardware, used, hardwareWhy);
            }
            finally { MFShutdown(); }
        }
        finally
        {
            // Only IO and access errors are swallowed, so a temp file that is locked or already
            // gone does not replace the decode result.
            try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>기준 — 어떤 장치도 잡지 않은 소프트웨어 디코딩.</summary>
    private static List<ulong>? DecodeSoftware(string path, CancellationToken ct, out string? why)
    {
        why = null;
        Check(MFCreateAttributes(out var attr, 1));
        // The COM setters take keys by ref, and readonly fields can't be passed by ref, so each
        // key is copied to a local first.
        var disable = DisableDxva;
        // Setting this key to 1 stops the reader from using DXVA, which makes this list the
        // software baseline.
        Check(attr.SetUINT32(ref disable, 1u));
        var opened = MFCreateSourceReaderFromURL(path, attr, out var reader);
        // Released straight after the open call, so it is freed on both the success path and the
        // failure path.
        Marshal.ReleaseComObject(attr);
        if (opened != 0) { why = $"0x{opened:X8}"; return null; }

        try
        {
            SelectNv12(reader);
            return ReadAll(reader, ct, out why, sample =>
            {
                // A contiguous buffer puts Y and UV in one allocation, which HashBuffer needs to
                // find UV from the length. A buffer without IMF2DBuffer makes the cast throw, and
                // Run turns that into a failure note.
                Check(sample.ConvertToContiguousBuffer(out var buffer));
                try { return HashBuffer((IMF2DBuffer)buffer); }
                finally { Marshal.ReleaseComObject(buffer); }
            });
        }
        finally { Marshal.ReleaseComObject(reader); }
    }

    /// <summary>
    /// 하드웨어 경로 — 지정한 어댑터로 만든 Direct3D 11 디바이스를 MF에 manager로 건넨다.
    /// 실제로 그래픽카드 텍스처로 풀렸는지를 함께 돌려준다.
    /// </summary>
    private static List<ulong>? DecodeHardware(string path, int adapterIndex, CancellationToken ct, out bool used, out string? why)
    {
        used = false;
        why = null;
        // CheckError throws if the factory fails, and Run reports the exception type. A bad
        // adapterIndex instead returns null with a note.
        Vortice.DXGI.DXGI.CreateDXGIFactory1(out Vortice.DXGI.IDXGIFactory1 factory).CheckError();
        using (factory)
        {
            var got = factory.EnumAdapters1((uint)adapterIndex, out var adapter);
            if (got.Failure) { why = "그래픽 어댑터를 찾지 못했습니다"; return null; }
            using (adapter)
            {
                // Direct3D 11 requires DriverType.Unknown when an explicit adapter is given.
                // VideoSupport is requested so the device can host video decoding.
                var created = Vortice.Direct3D11.D3D11.D3D11CreateDevice(adapter, Vortice.Direct3D.DriverType.Unknown,
                        Vortice.Direct3D11.DeviceCreationFlags.BgraSupport |
                        Vortice.Direct3D11.DeviceCreationFlags.VideoSupport,
                        null, out var device, out _, out var context);
                if (created.Failure) { why = $"0x{created.Code:X8}"; return null; }
                using (device)
                using (context)
                {
                    // MF와 호출자가 같은 디바이스를 쓰므로 멀티스레드 보호를 켠다.
                    using (var mt = device.QueryInterface<Vortice.Direct3D11.ID3D11Multithread>())
                        mt.SetMultithreadProtected(true);
                    // The device and context must stay alive until DecodeOn returns, because the
                    // per-sample callback copies and maps textures with them.
                    return DecodeOn(path, device, context, ct, out used, out why);
                }
            }
        }
    }

    private static List<ulong>? DecodeOn(string path, Vortice.Direct3D11.ID3D11Device device,
        Vortice.Direct3D11.ID3D11DeviceContext context, CancellationToken ct, out bool used, out string? why)
    {
        used = false;
        why = null;
        // The reset token returned here has to be passed to ResetDevice to bind the device to the
        // manager.
        Check(MFCreateDXGIDeviceManager(out var token, out var manager));
        IMFSourceReader? reader = null;
        Vortice.Direct3D11.ID3D11Texture2D? staging = null;
        try
        {
            Check(manager.ResetDevice(device.NativePointer, token));

            Check(MFCreateAttributes(out var attr, 2));
            try
            {
                var managerKey = D3dManager;
                var hw = EnableHardware;
                // The manager points the reader at this device, and EnableHardware set to 1 allows
                // hardware transforms.
                Check(attr.SetUnknown(ref managerKey, manager));
                Check(attr.SetUINT32(ref hw, 1u));
                // On failure the reader stays null. The outer finally then skips it and still
                // releases the manager.
                var opened = MFCreateSourceReaderFromURL(path, attr, out reader);
                if (opened != 0) { why = $"0x{opened:X8}"; return null; }
            }
            finally { Marshal.ReleaseComObject(attr); }

            SelectNv12(reader);
            // The callback sets this as soon as any frame arrives as a DXGI texture, and it is
            // copied to used after reading. A single GPU frame therefore marks the whole run as
            // hardware.
            var fromGpu = false;
            var list = ReadAll(reader, ct, out why, sample =>
            {
                // 하드웨어 모드에서 MF는 텍스처로 낸다 — DXGI 버퍼가 아니면 2D 버퍼로 읽는다.
                // 그래픽카드의 텍스처는 CPU에서 못 읽으므로 같은 디바이스로 스테이징에 복사해 읽는다.
                Check(sample.GetBufferByIndex(0, out var buffer));
                try
                {
                    if (buffer is not IMFDXGIBuffer dxgi)
                        return HashBuffer((IMF2DBuffer)buffer);   // 소프트웨어 폴백 — used는 false로 남는다
                    fromGpu = true;
                    var iid = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c"); // ID3D11Texture2D
                    // The raw pointer returned here is wrapped in a Vortice texture that is
                    // disposed at the end of the callback.
                    Check(dxgi.GetResource(ref iid, out var resource));
                    // The decoder may output one slice of a texture array, so the subresource
                    // index picks which slice to copy.
                    Check(dxgi.GetSubresourceIndex(out var subresource));
                    using var tex = new Vortice.Direct3D11.ID3D11Texture2D(resource);
                    var desc = tex.Description;
                    // The staging texture is built once from the first GPU frame's description and
                    // then reused. Mip count and array size are 1, so subresource 0 is its only
                    // slice.
                    staging ??= device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription
                    {
                        Width = desc.Width, Height = desc.Height, MipLevels = 1, ArraySize = 1,
                        Format = desc.Format, SampleDescription = new(1, 0),
                        Usage = Vortice.Direct3D11.ResourceUsage.Staging,
                        CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Read,
                    });
                    context.CopySubresourceRegion(staging, 0, 0, 0, 0, tex, subresource);
                    var map = context.Map(staging, 0, Vortice.Direct3D11.MapMode.Read);
                    // The texture height is passed as the plane height, so a texture taller than
                    // 360 rows still places UV after its full Y plane. RowPitch supplies the
                    // mapped stride.
                    try { return Hash(map.DataPointer, (int)map.RowPitch, ClipWidth, ClipHeight, (int)desc.Height); }
                    finally { context.Unmap(staging, 0); }
                }
                finally { Marshal.ReleaseComObject(buffer); }
            });
            used = fromGpu;
            return list;
        }
        finally
        {
            // Resources are released in reverse order of creation. Staging is still null if no GPU
            // frame arrived.
            staging?.Dispose();
            if (reader is not null) Marshal.ReleaseComObject(reader);
            Marshal.ReleaseComObject(manager);
        }
    }

    /// <summary>두 경로가 같은 네이티브 포맷을 해싱하도록 출력 형식을 NV12로 고정한다.</summary>
    private static void SelectNv12(IMFSourceReader reader)
    {
        // Only major type and subtype are set. Forcing NV12 gives both hashes the same raw layout.
        Check(MFCreateMediaType(out var type));
        try
        {
            var mj = MajorType; var sub = SubType;
            var video = MediaTypeVideo; var nv12 = FormatNv12;
            Check(type.SetGUID(ref mj, ref video));
            Check(type.SetGUID(ref sub, ref nv12));
            // Uses the same stream index that ReadAll reads from.
            Check(reader.SetCurrentMediaType(FirstVideoStream, IntPtr.Zero, type));
        }
        finally { Marshal.ReleaseComObject(type); }
    }

    private static ulong HashBuffer(IMF2DBuffer plane)
    {
        Check(plane.GetContiguousLength(out var length));
        Check(plane.Lock2D(out var scan0, out var pitch));
        // The contiguous length gives the padded plane height. With pitch 640, 345600 bytes give
        // 345600 × 2 / 3 / 640 = 360 rows. A coded height of 368 gives 353280 bytes and 368 rows,
        // so UV is read after the padding.
        try { return Hash(scan0, pitch, ClipWidth, ClipHeight, PlaneHeight(length, pitch)); }
        finally { plane.Unlock2D(); }
    }

    /// <summary>코딩 평면 높이 — 연속 버퍼 길이는 평면 Y + UV(높이/2)이므로 길이에서 역산한다.
    /// 코딩 평면이 표기 높이보다 클 수 있어 UV 평면의 시작을 표기 높이로 잡지 않는다.</summary>
    internal static int PlaneHeight(uint length, int pitch) => (int)(length * 2u / 3u / (uint)pitch);

    private static List<ulong>? ReadAll(IMFSourceReader reader, CancellationToken ct, out string? why,
        Func<IMFSample, ulong> hash)
    {
        why = null;
        List<ulong> list = new();
        // Reading stops at MaxFrames, on an error, or after the end-of-stream flag. A clip shorter
        // than the cap ends through the flag.
        while (list.Count < MaxFrames)
        {
            ct.ThrowIfCancellationRequested();
            var hr = reader.ReadSample(FirstVideoStream, 0, out _, out var flags, out _, out var sample);
            // Any nonzero HRESULT counts as a failure here, not only negative ones. Frames hashed
            // before the failure are kept so Judge can still compare them, and an empty list
            // becomes null.
            if (hr != 0 || (flags & ReaderError) != 0)
            {
                why = $"0x{hr:X8}";
                return list.Count > 0 ? list : null;
            }
            // A read can set flags without yielding a sample, so a null sample is skipped rather
            // than hashed.
            if (sample is not null)
            {
                try { list.Add(hash(sample)); }
                finally { Marshal.ReleaseComObject(sample); }
            }
            // A sample that arrives together with the end flag is hashed before the loop ends.
            if ((flags & ReaderEndOfStream) != 0) break;
        }
        return list;
    }

    #endregion

    #region 협력 Media Foundation

    /// <summary>
    /// These are the attribute and media-type keys for the calls above. Because they are readonly
    /// fields, callers copy them to locals before each by-ref call.
    /// </summary>
    private static readonly Guid D3dManager = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
    private static readonly Guid EnableHardware = new("a634a91c-822b-41b9-a494-4de4643612b0");
    private static readonly Guid DisableDxva = new("aa456cfd-3943-4a1e-a77d-1838c0ea2e35");
    private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid SubType = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid FormatNv12 = new("3231564E-0000-0010-8000-00AA00389B71");

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll")]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll")]
    private static extern int MFCreateAttributes(out IMFAttributes attributes, uint size);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out IMFMediaType type);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateDXGIDeviceManager(out uint resetToken, out IMFDXGIDeviceManager manager);

    /// <summary>
    /// CharSet.Unicode marshals the path as a wide string.
    /// </summary>
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes, out IMFSourceReader reader);

    /// <summary>
    /// A ComImport interface maps its declarations to vtable slots in order. The entries before
    /// ResetDevice keep it in its slot, so they must not be reordered.
    /// </summary>
    [ComImport, Guid("eb533d5d-2db6-40f8-97a9-494692014f07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFDXGIDeviceManager
    {
        void CloseDeviceHandle();
        void GetVideoService();
        void LockDevice();
        void OpenDeviceHandle();
        /// <summary>
        /// With PreserveSig the call returns its HRESULT for Check to test. Members without it
        /// throw on a failure HRESULT.
        /// </summary>
        [PreserveSig] int ResetDevice(IntPtr device, uint token);
    }

    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFAttributes
    {
        /// <summary>
        /// These no-argument stubs are never called; they only occupy vtable slots. They make
        /// SetUINT32 the 19th declaration and SetUnknown the 25th, and adding or removing a stub
        /// would redirect both calls.
        /// </summary>
        void A00(); void A01(); void A02(); void A03(); void A04(); void A05(); void A06(); void A07();
        void A08(); void A09(); void A10(); void A11(); void A12(); void A13(); void A14(); void A15();
        void A16(); void A17();
        [PreserveSig] int SetUINT32(ref Guid key, uint value);
        void A19(); void A20(); void A21(); void A22(); void A23();
        [PreserveSig] int SetUnknown(ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);
        void A25(); void A26(); void A27(); void A28(); void A29();
    }

    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType
    {
        /// <summary>
        /// As above, the 21 stubs put SetGUID in the 22nd slot.
        /// </summary>
        void A00(); void A01(); void A02(); void A03(); void A04(); void A05(); void A06(); void A07();
        void A08(); void A09(); void A10(); void A11(); void A12(); void A13(); void A14(); void A15();
        void A16(); void A17(); void A18(); void A19(); void A20();
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        void A22(); void A23(); void A24(); void A25(); void A26(); void A27(); void A28(); void A29();
    }

    [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSourceReader
    {
        void GetStreamSelection();
        void SetStreamSelection();
        void GetNativeMediaType();
        void GetCurrentMediaType();
        [PreserveSig] int SetCurrentMediaType(uint stream, IntPtr reserved, IMFMediaType type);
        void SetCurrentPosition();
        [PreserveSig]
        int ReadSample(uint stream, uint control, out uint actual, out uint flags, out long timestamp, out IMFSample sample);
    }

    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        /// <summary>
        /// Thirty stubs come before the sample methods, which makes GetBufferByIndex the 38th
        /// declaration and ConvertToContiguousBuffer the 39th.
        /// </summary>
        void A00(); void A01(); void A02(); void A03(); void A04(); void A05(); void A06(); void A07();
        void A08(); void A09(); void A10(); void A11(); void A12(); void A13(); void A14(); void A15();
        void A16(); void A17(); void A18(); void A19(); void A20(); void A21(); void A22(); void A23();
        void A24(); void A25(); void A26(); void A27(); void A28(); void A29();
        void GetSampleFlags();
        void SetSampleFlags();
        void GetSampleTime();
        void SetSampleTime();
        void GetSampleDuration();
        void SetSampleDuration();
        void GetBufferCount();
        /// <summary>
        /// The buffer comes back as a plain object, so callers can test it for IMFDXGIBuffer or
        /// cast it to IMF2DBuffer.
        /// </summary>
        [PreserveSig] int GetBufferByIndex(uint index, [MarshalAs(UnmanagedType.IUnknown)] out object buffer);
        [PreserveSig]
        int ConvertToContiguousBuffer([MarshalAs(UnmanagedType.IUnknown)] out object buffer);
    }

    [ComImport, Guid("e7174cfa-1c9e-48b1-8866-626226bfc258"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFDXGIBuffer
    {
        [PreserveSig] int GetResource(ref Guid iid, out IntPtr resource);
        [PreserveSig] int GetSubresourceIndex(out uint index);
    }

    /// <summary>연속 NV12 버퍼 해싱용 — Y 평면과 UV 평면은 스캔라인이 이어 붙은 단일 할당이다.</summary>
    [ComImport, Guid("7DC9D5F9-9ED9-44ec-9BBF-0600BB589FBB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMF2DBuffer
    {
        /// <summary>
        /// Every Lock2D must be paired with an Unlock2D; HashBuffer does this in a finally.
        /// </summary>
        [PreserveSig] int Lock2D(out IntPtr scan0, out int pitch);
        [PreserveSig] int Unlock2D();
        void GetScanline0AndPitch();
        void IsContiguousFormat();
        [PreserveSig] int GetContiguousLength(out uint length);
    }

    #endregion

    /// <summary>
    /// Negative HRESULTs throw through Marshal.ThrowExceptionForHR, and zero or positive success
    /// codes pass. ReadAll and the open calls differ: they treat any nonzero value as failure.
    /// </summary>
    private static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }
}
