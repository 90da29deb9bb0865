namespace prilenor;

/// <summary>
/// Properties default to empty values, so a new profile never holds null.
/// </summary>
public class TeacherProfile
{
    // Matches the teacher profile ID your backend uses
    public string DatabaseId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;

    // The raw pixel data of the saved fingerprint
    public byte[] TemplateBytes { get; set; } = [];
}
