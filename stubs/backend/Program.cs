// Stand-in for the attendance backend that the terminal talks to at http://localhost:3000/.
// The staff come from staff.json, read at start; templates and clockings are held in memory.
using System.Globalization;
using System.Text.Json;

var staff = JsonSerializer.Deserialize<List<Staff>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "staff.json")), JsonSerializerOptions.Web)!;
var templates = new Dictionary<int, string>();
var clockings = new List<(int UserId, DateTime At)>();

var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/api/attendance/health-check", () => Results.Ok());

app.MapGet("/api/attendance/search-staff", (string query) =>
    staff.Where(s => s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)));

app.MapPost("/api/attendance/save-template", (TemplateRecord record) =>
{
    if (!staff.Any(s => s.Id == record.UserId)) return Results.NotFound();
    lock (templates) templates[record.UserId] = record.TemplateBase64;
    return Results.Ok();
});

app.MapGet("/api/attendance/load-templates", () =>
{
    lock (templates) return templates.Select(t => new TemplateRecord(t.Key, t.Value)).ToList();
});

app.MapPost("/api/attendance/clock-verified", (Clocking clocking) =>
{
    var person = staff.FirstOrDefault(s => s.Id == clocking.UserId);
    if (person == null) return Results.NotFound();
    var at = DateTime.ParseExact(clocking.Timestamp, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    int onThatDate;
    lock (clockings)
    {
        clockings.Add((person.Id, at));
        onThatDate = clockings.Count(c => c.UserId == person.Id && c.At.Date == at.Date);
    }
    return Results.Ok(new { action = onThatDate % 2 == 1 ? "IN" : "OUT", name = person.Name });
});

app.Run("http://localhost:3000");

record Staff(int Id, string Name);
record TemplateRecord(int UserId, string TemplateBase64);
record Clocking(int UserId, string Timestamp);
