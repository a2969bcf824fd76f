namespace CSScriptNativeApi
{
    public class HostApp
    {
    }
}
