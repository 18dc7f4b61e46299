namespace TalveLor.Core.Sensors;

/// <summary>보드별 센서 지도가 센서 하나에 붙이는 역할.</summary>
public enum SensorRole
{
    Vcore, Rail, Rail12V, Rail5V, Rail3V3,
    CpuFan, PumpFan, ChassisFan, ChipsetFan,
    ChipsetTemp, CpuTempBoard, SystemTemp, VrmTemp,
}
