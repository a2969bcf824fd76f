/*
 * Declares a one-method contract that returns the sum of two integers.
 */
namespace CSScriptEvaluatorExtensions
{

    public interface ICalc
    {
        int Sum(int a, int b);
    }
}
