/*
 * An empty class with only a parameterless constructor and no state.
 */
namespace Lordario.Protocal.Exceptions;

public class CustomException
{
    public CustomException()
    {
    }
}
