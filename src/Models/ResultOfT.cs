/*
 * Operation result that also carries data, created through the static Fail and Success factories.
 */
namespace MileTia.Common.Models;

public class Result<T> : Result, IResult<T>
{
    public T? Data { get; set; }

    public static new IResult<T> Fail(string message)
    {
        return new Result<T> { Succeeded = false, Messages = new List<string> { message } };
    }

    public static IResult<T> Success(T data)
    {
        return new Result<T> { Succeeded = true, Data = data };
    }
}
