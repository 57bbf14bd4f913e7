using System.Collections;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace NorvoRo
{
    /// <summary>
    /// Shared state of the cable locator: m_locatorState is -1 while connecting or failing, 0 when
    /// stopped and 1 when connected, as the locator classes report it. A locator source is
    /// "name||className"; one without "||" is a Radio Detection device.
    /// </summary>
    public class LocatorController
    {
        public int m_locatorState;

        /// <summary>
        /// One locator of each kind, found through its marker interface.
        /// </summary>
        private static iLocator[] locators()
        {
            return new iLocator[] { (iLocator)DependencyService.Get<iRadioDetection>(), (iLocator)DependencyService.Get<iUtiliguard>(), (iLocator)DependencyService.Get<iVivax>() };
        }

        /// <summary>
        /// The paired devices of every kind, as sources.
        /// </summary>
        public async Task<ArrayList> GetPairedDevices()
        {
            ArrayList sources = new ArrayList();
            foreach (iLocator locator in locators())
            {
                ArrayList names = await locator.GetPairedDevices();
                if (names != null)
                    foreach (string name in names)
                        sources.Add(name + "||" + locator.className);
            }
            return sources;
        }

        /// <summary>
        /// The locator of the source's kind, Radio Detection (the first) when it names none.
        /// </summary>
        public iLocator GetLocator(string source)
        {
            iLocator[] all = locators();
            foreach (iLocator locator in all)
                if (source.EndsWith("||" + locator.className))
                    return locator;
            return all[0];
        }

        /// <summary>
        /// The device name of a source, as its locator is started with.
        /// </summary>
        public static string DeviceName(string source)
        {
            int i = source.IndexOf("||");
            return i < 0 ? source : source.Substring(0, i);
        }
    }
}
