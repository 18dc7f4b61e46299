/*
 * Lists the Direct3D 11 video decoder profiles of one adapter and marks a profile usable when at
 * least one of the listed YUV formats passes the decoder format check. DecodeProfiles builds the
 * MediaCodec list, and UnknownCount, Summarize and UnknownGuids then read that list, looking up
 * names and families through DxvaProfileNames. The caught SharpGen, DLL-loading and
 * invalid-operation errors end the scan and yield whatever was gathered, possibly nothing.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace TalveLor.Core.Engines;

/// <summary>
/// GPU가 실제로 하드웨어 디코드할 수 있는 코덱을 Direct3D 11 비디오 디코더 프로파일 GUID 열거로 읽는다.
/// NVENC/NVDEC·QuickSync 등 벤더 독점 SDK를 끌어오지 않는 범용 경로.
/// </summary>
public static class MediaCodecs
{
    // 10-bit·12-bit 경로까지 보려면 넓은 포맷도 확인한다.
    private static readonly Format[] DecoderFormats =
    {
        Format.NV12, Format.P010, Format.P016, Format.YUY2, Format.Y210, Format.Y216,
        Format.AYUV, Format.Y410, Format.Y416,
    };

    private static string NameOf(string guid) => DxvaProfileNames.Of(guid)?.Korean ?? "";

    public static IReadOnlyList<MediaCodec> DecodeProfiles(int adapterIndex)
    {
        var list = new List<MediaCodec>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // An adapter index past the last adapter fails here and gives an empty list.
            if (factory.EnumAdapters1((uint)adapterIndex, out var adapter).Failure) return list;
            using var a = adapter;

            // Direct3D 11 requires DriverType.Unknown when an explicit adapter is passed.
            var r = D3D11.D3D11CreateDevice(adapter, DriverType.Unknown,
                DeviceCreationFlags.None, new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 },
                out var dev, out _, out var ctx);
            if (r.Failure || dev is null) return list;
            using var d = dev;
            using var c = ctx;

            // A device without video support gives null here, so the list stays empty.
            using var vd = dev.QueryInterfaceOrNull<ID3D11VideoDevice>();
            if (vd is null) return list;

            uint count = vd.VideoDecoderProfileCount;
            for (uint i = 0; i < count; i++)
            {
                Guid g = vd.GetVideoDecoderProfile(i);
                string guid = g.ToString();
                bool usable = false;
                // If a format check throws before any format passes, the profile is still added
                // but stays unusable.
                try
                {
                    foreach (var f in DecoderFormats)
                        if (vd.CheckVideoDecoderFormat(g, f)) { usable = true; break; }
                }
                catch (SharpGen.Runtime.SharpGenException) { }
                list.Add(new MediaCodec(guid, NameOf(guid), usable));
            }
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException
                                     or DllNotFoundException or EntryPointNotFoundException
                                     or InvalidOperationException) { }
        // After a caught exception this returns the profiles added before the failure.
        return list;
    }

    /// <summary>
    /// Counts usable profiles whose GUID has no entry in DxvaProfileNames; a null list counts as 0.
    /// </summary>
    public static int UnknownCount(IReadOnlyList<MediaCodec> codecs) =>
        codecs?.Count(c => c.Usable && DxvaProfileNames.Of(c.Guid) == null) ?? 0;

    /// <summary>확인된 쪽은 짧게, 목록이 아는 범위를 벗어난 것은 모양만 적는다.</summary>
    public static string Summarize(IReadOnlyList<MediaCodec> codecs)
    {
        if (codecs.Count == 0) return "확인하지 못했습니다";
        // Families come out in this fixed order, each at most once, so two usable H.264 profiles
        // plus one HEVC give "HEVC · H.264".
        var named = new[] { "AV1", "HEVC", "VP9", "VP8", "H.264", "VC-1", "MPEG-4", "MPEG-2", "JPEG" }
            .Where(f => codecs.Any(c => c.Usable && DxvaProfileNames.Of(c.Guid)?.Family == f)).ToList();
        int unknown = codecs.Count(c => c.Usable && DxvaProfileNames.Of(c.Guid) == null);
        // Unusable profiles are counted whether or not their name is known.
        int unusable = codecs.Count(c => !c.Usable);

        string head = named.Count > 0 ? string.Join(" · ", named) : "알려진 코덱 없음";
        if (unknown > 0) head += $" (그 외 우리가 모르는 프로파일 {unknown}개)";
        if (unusable > 0) head += $" · 목록에는 있으나 이번 확인에서 쓸 수 있는 형식을 찾지 못한 것 {unusable}개";
        return head;
    }

    /// <summary>우리가 이름을 모르는 프로파일의 GUID(인식 범위를 넓히는 단서).</summary>
    public static IReadOnlyList<string> UnknownGuids(IReadOnlyList<MediaCodec> codecs) =>
        codecs.Where(c => !c.Known && c.Usable).Select(c => c.Guid).ToList();
}
