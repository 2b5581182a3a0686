/*
 * Loads the GUI texts from the database once, in the constructor, into an in-memory dictionary
 * keyed by Id, and then answers lookups by Id and language code. GetText picks the text for the
 * requested language and falls back to Czech. GetTextFirstUpper builds on GetText and capitalizes
 * the first letter. AllTextItems returns a list of the loaded items.
 */
using Ralrorex.Data;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.Core
{
    public class GuiTextManager
    {
        private ConcurrentDictionary<int, GuiTextItem> guiTextItems;

        public GuiTextManager(DbManager dbManager)
        {
            guiTextItems = new ConcurrentDictionary<int, GuiTextItem>();
            List<GuiTextItem> loadedItems = dbManager.LoadGuiTexts();
            foreach (var item in loadedItems)
            {
                // TryAdd keeps the first item loaded for an Id and skips any later item with the
                // same Id.
                guiTextItems.TryAdd(item.Id, item);
            }
        }

        public string GetText(int id, string language)
        {
            // An unknown id yields "N/A" instead of throwing.
            if (guiTextItems.ContainsKey(id))
            {
                switch (language)
                {
                    case "CZ":
                        return guiTextItems[id].CZ;
                    case "EN":
                        // EN, DE and PL fall back to the CZ text only when their own text is
                        // exactly the empty string; a null text is returned as is.
                        if (guiTextItems[id].EN != "")
                            return guiTextItems[id].EN;
                        else return guiTextItems[id].CZ;
                    case "DE":
                        if (guiTextItems[id].DE != "")
                            return guiTextItems[id].DE;
                        else return guiTextItems[id].CZ;
                    case "PL":
                        if (guiTextItems[id].PL != "")
                            return guiTextItems[id].PL;
                        else return guiTextItems[id].CZ;
                    // Any other language code, including null, returns the CZ text.
                    default:
                        return guiTextItems[id].CZ;
                }
            }
            else return "N/A";
        }

        public string GetTextFirstUpper(int id, string language)
        {
            char[] letters = GetText(id, language).ToCharArray();
            // An empty text is returned unchanged. Otherwise only the first character is
            // upper-cased, invariantly, so "on" becomes "On".
            if (letters.Length > 0)
                letters[0] = char.ToUpperInvariant(letters[0]);
            string result = new string(letters);
            return result;
        }

        public List<GuiTextItem> AllTextItems()
        {
            // ToList copies the values, so later changes to the dictionary do not show up in the
            // returned list.
            return guiTextItems.Values.ToList();
        }
    }
}
