namespace TalveLor.Core.Field;

/// <summary>지난 검사가 어떻게 끊겼는지.</summary>
public enum DeathKind { PcDown, BlueScreen, AppCrash }
