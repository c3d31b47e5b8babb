/*
 * Operation result contracts: a success flag with messages, and the same carrying data.
 */
namespace MileTia.Common.Models;

public interface IResult
{
    bool Succeeded { get; set; }
    List<string> Messages { get; set; }
}

public interface IResult<T> : IResult
{
    T? Data { get; set; }
}
