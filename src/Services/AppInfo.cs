namespace DorviNor.Desktop.Services;

/// <summary>Facts about this build of the program.</summary>
public static class AppInfo
{
#if DEBUG
    public static bool IsDebugBuild => true;
#else
    public static bool IsDebugBuild => false;
#endif
}
