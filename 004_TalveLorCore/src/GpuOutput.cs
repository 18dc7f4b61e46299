namespace TalveLor.Core;

/// <summary>GPU에 연결된 화면 출력 한 개</summary>
public sealed record GpuOutput(string Kind, bool Connected, bool AlsoDvi = false,
                               string Adapter = "", bool Certain = true);
