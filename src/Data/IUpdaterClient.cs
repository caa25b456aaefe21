/*
 * Scan flag, progress values and completion callback an updater drives.
 */
namespace MdcuCompanion.Data
{
  public interface IUpdaterClient
  {
    bool IsScanning { get; set; }
    double UpdateProgress { get; set; }
    double UpdateProgressMax { get; set; }
    void OnUpdateCompleted();
  }
}
