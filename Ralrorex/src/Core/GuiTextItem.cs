/*
 * Holds one GUI text record: its Id, a GUID string and one text for each of CZ, EN, DE and PL.
 */
namespace Ralrorex.Core
{
    public class GuiTextItem
    {
        public int Id { get; set; }
        public string GUID { get; set; }
        public string CZ { get; set; }
        public string EN { get; set; }
        public string DE { get; set; }
        public string PL { get; set; }

        public GuiTextItem()
        {
        }
        
    }
}
