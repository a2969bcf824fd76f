/*
 * Declares contracts for an integer-adding calculator that carries a read-write HostApp reference,
 * and a script that takes a greeting string.
 */
namespace CSScriptNativeApi
{
    public interface  ICalc
    {
        int Sum(int a, int b);
        HostApp Host { get; set; }
    }

    public interface IScript
    {
        void Hello(string greeting);
    }
}
