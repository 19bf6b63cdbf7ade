namespace PririFen.Config;

public class ImportMask
{
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "";
    public string Category { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
}
