/*
 * Declares a calculator contract that both adds and subtracts two integers.
 */
namespace CSScriptEvaluatorExtensions
{

    public interface IFullCalc
    {
        int Sum(int a, int b);
        int Sub(int a, int b);
    }
}
