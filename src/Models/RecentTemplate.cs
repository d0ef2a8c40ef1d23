/*
 * Describes a recent template; its text form falls back from name to identifier to a fixed label.
 */
namespace StartScreen.Models
{
    public class RecentTemplate
    {
        public string Name { get; set; }
        public string TemplateId { get; set; }
        public string Language { get; set; }
        public string Platform { get; set; }
        
        public override string ToString()
        {
            return Name ?? TemplateId ?? "Unknown Template";
        }
    }
}
