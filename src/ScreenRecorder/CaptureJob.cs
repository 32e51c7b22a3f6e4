namespace ScreenRecorder;

/// <summary>A camera as the system lists it: its name and the id (symbolic link) that opens it.</summary>
public sealed record CaptureJob(string Name, string Id)
{
    public string GetName() { return Name; }
    public string a() { return Name; }
    public string GetId() { return Id; }
    public string B() { return Id; }
}
