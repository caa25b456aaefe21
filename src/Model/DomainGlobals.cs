/*
 * Enumerations for filtering series by status, ordering series and one-shots ascending or
 * descending, choosing one-shot formats, and grading a chunk's availability.
 */
namespace MdcuCompanion.Model
{
  public enum SerieStatusFilter
  {
    All, OngoingOnly, CompletedOnly
  }

  public enum SerieSort
  {
    /// <summary>
    /// None is value zero, so default-initialized SerieSort fields hold it.
    /// </summary>
    None,
    NameAsc, NameDesc,
    StartYearAsc, StartYearDesc,
    DigitizeNumbersAsc, DigitizeNumbersDesc,
    DigitizePercentAsc, DigitizePercentDesc, 
    LargestDigitizedSegmentAsc, LargestDigitizedSegmentDesc
  }

  public enum OneShotSort
  {
    None,
    NameAsc, NameDesc,
    ReleaseDateAsc, ReleaseDateDesc,
    DigitizeDateAsc, DigitizeDateDesc
  }

  public enum OneShotFormats
  {
    Any, Paper, Digital, Both
  }

  public enum ChunkStatus
  {
    None, PaperOnly, Partial, Full
  }

}
