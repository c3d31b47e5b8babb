/*
 * Summary of a document import: documents imported and rejected, request units consumed, and
 * per-stage timings.
 */
using MileTia.Common.Models;

namespace MileTia.Common.Models;

public class FileImportResponse : BaseResponse
{
    /// <summary>
    /// The list starts empty, so rejected documents can be added without a null check.
    /// </summary>
    public FileImportResponse()
    {
        BadInputDocuments = new List<object>();
    }

    public List<object> BadInputDocuments { get; set; }
    public int NumberOfDocumentsImported { get; set; }
    public double RequestUnitsConsumed { get; set; }
    public TimeSpan FileReadTime { get; set; }
    public TimeSpan DbInsertTime { get; set; }
    public TimeSpan TotalTime { get; set; }

    public string? Name { get; set; }
}
