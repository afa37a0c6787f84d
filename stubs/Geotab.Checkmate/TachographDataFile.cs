// Small replacement for the Geotab.Checkmate library (object model Tachograph.Files): a tachograph
// file as the fleet server's file feed hands it out.
namespace Geotab.Checkmate.ObjectModel.Tachograph.Files
{
    public class TachographDataFile
    {
        public string? Id { get; set; }
        /// <summary>Feed position; later files have higher versions.</summary>
        public long Version { get; set; }
        public DateTime UploadDateTime { get; set; }
        /// <summary>"driver" for card files, "vehicle" for vehicle unit files.</summary>
        public string? Kind { get; set; }
        public string? FileName { get; set; }
        public string? FileNameTgd { get; set; }
        public string? FileNameDdd { get; set; }
        public string? FileNameV1B { get; set; }
        public byte[]? Binary { get; set; }
    }
}
