/*
 * Terminal settings read from JSON; TerminalId stays empty when the file omits it.
 */
namespace BarnEntry.Configuration;

public class BarnEntrySettings
{
    public string TerminalId { get; set; } = string.Empty;
}
