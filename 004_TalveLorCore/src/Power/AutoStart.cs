namespace TalveLor.Core.Power;

/// <summary>재부팅 뒤 검사를 이어 가는 자동 시작 등록. 등록된 실행은 <c>--resumed</c> 를 달고 뜬다.</summary>
public static class AutoStart
{
    private const string TaskName = "TalveLorResume";
    private const string ResumedArg = "--resumed";

    /// <summary>이 실행이 자동 시작 등록으로 떴는가 (<paramref name="args"/> 가 없으면 이 프로세스의 명령줄).</summary>
    public static bool StartedByResume(string[]? args = null)
        => !CommandLine.MayRefuse(args ?? Environment.GetCommandLineArgs());

    /// <summary>다음 로그온 때 <paramref name="exe"/> 를 <c>--resumed</c> 와 <paramref name="args"/> 로 띄우게 건다.</summary>
    public static bool RegisterResume(string exe, string args)
        => ResumeTask.Register(TaskName, exe,
            StartedByResume(args.Split(' ')) ? args : (ResumedArg + " " + args).Trim());

    /// <summary>등록을 지운다. 지운 것이 있으면 true.</summary>
    public static bool ClearResume() => ResumeTask.Remove(TaskName);

    public static bool IsResumeRegistered() => ResumeTask.Exists(TaskName);
}
