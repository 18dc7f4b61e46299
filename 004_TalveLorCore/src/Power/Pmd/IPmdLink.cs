namespace TalveLor.Core.Power.Pmd;

/// <summary>전력계(PMD)와 주고받는 연결. 명령 한 바이트를 보내고 응답을 읽는다.</summary>
public interface IPmdLink : IDisposable
{
    void Send(byte command);

    /// <summary>읽은 바이트 수. 0 이하는 더 읽을 것이 없다는 뜻이다.</summary>
    int Read(byte[] buffer, int offset, int count);
}

/// <summary>PMD 의 명령 바이트.</summary>
public static class PmdCommand
{
    /// <summary>제조사·제품·펌웨어 3바이트.</summary>
    public const byte ReadVendorData = 0x01;

    /// <summary>전력 측정 칩의 192바이트 응답(<see cref="PmdProtocol.ResponseSize"/>).</summary>
    public const byte ReadPowerIc = 0x02;
}
