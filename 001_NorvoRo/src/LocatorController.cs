namespace NorvoRo
{
    /// <summary>
    /// Shared state of the cable locator: m_locatorState is -1 while connecting or failing, 0 when
    /// stopped and 1 when connected, as the locator classes report it.
    /// </summary>
    public class LocatorController
    {
        public int m_locatorState;
    }
}
