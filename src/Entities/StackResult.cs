/*
 * Pairs a success flag with a result of any type and an integer error code.
 */
namespace Lordario.Protocal.Entities;

public class StackResult<T>
{
    public bool Success { get; set; }
    public T Data { get; set; }
    public int ErrorCode { get; set; }

    public StackResult(bool success, T data, int error)
    {
        this.Success = success;
        this.Data = data;
        this.ErrorCode = error;
    }
}
