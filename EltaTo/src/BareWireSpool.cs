/*
 * Holds one spool's identifier together with its date and time as text.
 */
namespace EltaTo;

public class BareWireSpool
{
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    public string SpoolId { get; set; } = "";
}
