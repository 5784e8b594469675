/*
 * Generic contract, visible only inside its assembly, for adding two same-typed values.
 */
namespace Calvoro.PT.Core
{
    interface ICalculator<T>
    {
        T Add(T arg1, T arg2);
    }
}
