/*
 * Error payload whose converter accepts errors as either a single object or an array, and always
 * yields a list.
 */
using System.Text.Json.Serialization;
using MileTia.Common.Utilities;

namespace MileTia.Common.Models.UpsApi;

using System.Collections.Generic;

public class ErrorResponse
{
    [JsonConverter(typeof(SingleOrArrayConverter<Error>))]
    public List<Error> errors { get; set; }
}

public class Error
{
    public string? code { get; set; }
    public string? message { get; set; }
}
