namespace DorviNor.Desktop;
public class _Imports
{
    /// <summary>
    /// Left empty on purpose; it does nothing when called.
    /// </summary>
    protected void Execute()
    {
    }
}
