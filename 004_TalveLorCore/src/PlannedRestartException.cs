using System;

namespace TalveLor.Core;

/// <summary>
/// 계획된 재시작 때문에 작업을 멈출 때 던진다.
/// </summary>
public sealed class PlannedRestartException : OperationCanceledException
{
    /// <summary>
    /// Because this derives from OperationCanceledException, handlers that catch cancellation also
    /// catch a planned restart.
    /// </summary>
    public PlannedRestartException(string why) : base(why) { }
}
