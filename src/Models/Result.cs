/*
 * Non-generic operation result with a success flag and a list of messages, created through the
 * static Fail and Success factories.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MileTia.Common.Models;

public class Result : IResult
{
    public bool Succeeded { get; set; }
    public List<string> Messages { get; set; } = new List<string>();

    public static IResult Fail(List<string> messages)
    {
        return new Result { Succeeded = false, Messages = messages };
    }

    public static IResult Fail(string message)
    {
        return new Result { Succeeded = false, Messages = new List<string> { message } };
    }

    /// <summary>
    /// The parameterless factories keep Messages as the empty list from the initializer.
    /// </summary>
    public static IResult Fail()
    {
        return new Result { Succeeded = false };
    }

    public static IResult Success(string message)
    {
        return new Result { Succeeded = true, Messages = new List<string> { message } };
    }

    public static IResult Success()
    {
        return new Result { Succeeded = true };
    }

   
}
