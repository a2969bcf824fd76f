/*
 * Declares a calculator contract with one member, which adds two integers.
 */
namespace CSScriptEvaluatorApi
{
    public interface ICalc
    {
        int Sum(int a, int b);
    }
}
