namespace TalveLor.Core.Thermal;

/// <summary>
/// 레일 센서를 고른 결과.
/// </summary>
/// <param name="Value">고른 센서의 값.</param>
/// <param name="SensorName">고른 센서 이름.</param>
/// <param name="RivalCount">함께 후보였던 센서 수.</param>
public sealed record RailGuess(float Value, string SensorName, int RivalCount);
