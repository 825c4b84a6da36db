namespace BroadcastPlayout.Properties
{
    internal class AssemblyInfo
    {
    }
}
