using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace TalveLor.Core.Bench.GpuRay;

public sealed partial class GpuRayRunner
{
    /// <summary>셰이더의 cbuffer Params — 한 번 만들어 밴드마다 고쳐 쓰고, Dispose 가 놓는다.</summary>
    private ID3D11Buffer? _params;

    /// <summary>
    /// 밴드 하나를 그린다: 상수(폭·높이·표본 수·프레임 씨앗·장면)를 올리고, 그림 전체를 뷰포트로,
    /// 가위 사각형은 이 밴드의 행으로만 좁혀 화면을 덮는 삼각형 하나를 그린다. 기다리지는 않는다.
    /// </summary>
    private void DrawBand(GpuRayPlan plan, int band, uint frame)
    {
        // Eight uints in the cbuffer's order (Width, Height, Samples, Seed, SceneId, three pads):
        // 32 bytes, a multiple of the 16 D3D11 asks of a constant buffer.
        _params ??= _device!.CreateBuffer(8 * sizeof(uint), BindFlags.ConstantBuffer);
        Span<uint> cb = [(uint)plan.Width, (uint)plan.Height, (uint)plan.Samples, frame, (uint)plan.SceneId, 0, 0, 0];
        _ctx!.UpdateSubresource(cb, _params);

        int top = plan.BandTop(band);
        _ctx.OMSetRenderTargets(_rtv!);
        _ctx.RSSetViewport(0, 0, plan.Width, plan.Height);
        _ctx.RSSetScissorRect(0, top, plan.Width, top + plan.BandHeight(band));
        _ctx.RSSetState(_raster);
        // No vertex buffer: VSMain builds the full-screen triangle from the vertex id.
        _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _ctx.VSSetShader(_vs);
        _ctx.PSSetShader(_ps);
        _ctx.PSSetConstantBuffer(0, _params);
        _ctx.Draw(3, 0);
    }
}
