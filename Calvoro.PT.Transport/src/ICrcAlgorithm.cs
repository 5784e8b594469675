/*
 * Contract for computing an integer checksum over a string of data.
 */
namespace Calvoro.PT.Transport
{
    public interface ICrcAlgorithm
    {
        int Calculate(string data);
    }
}
