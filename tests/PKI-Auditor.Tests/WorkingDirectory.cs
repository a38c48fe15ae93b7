using Xunit;

// The audit reads parameters.json and writes Audit-Results in the working directory, and some
// tests set environment variables, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PKI_Auditor.Tests;

/// <summary>
/// A new temporary working directory for one test, holding a copy of the shipped parameters.json;
/// the previous working directory comes back on dispose.
/// </summary>
public sealed class WorkingDirectory : IDisposable
{
    private readonly string _previous = Directory.GetCurrentDirectory();
    private readonly Dictionary<string, string?> _previousVariables = new();

    public string Path { get; } = Directory.CreateTempSubdirectory("pki-auditor-").FullName;

    public string AuditResults => System.IO.Path.Combine(Path, "Audit-Results");

    public WorkingDirectory(bool withParameters = true)
    {
        if (withParameters)
        {
            File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "parameters.json"), System.IO.Path.Combine(Path, "parameters.json"));
        }
        Directory.SetCurrentDirectory(Path);
    }

    /// <summary>Replaces one key of the working directory's parameters.json.</summary>
    public void SetParameter(string key, string json)
    {
        var file = System.IO.Path.Combine(Path, "parameters.json");
        var parameters = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        parameters[key] = System.Text.Json.Nodes.JsonNode.Parse(json);
        File.WriteAllText(file, parameters.ToJsonString());
    }

    public void WriteAuditResult(string fileName, string content)
    {
        Directory.CreateDirectory(AuditResults);
        File.WriteAllText(System.IO.Path.Combine(AuditResults, fileName), content);
    }

    /// <summary>Sets an environment variable until the test ends.</summary>
    public void SetVariable(string name, string? value)
    {
        _previousVariables.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>Writes the test's own LDIF domain and points the directory stand-in at it.</summary>
    public void UseDirectory(string ldif)
    {
        var file = System.IO.Path.Combine(Path, "directory.ldif");
        File.WriteAllText(file, ldif);
        SetVariable("PKI_AUDITOR_DIRECTORY", file);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _previousVariables)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
        Directory.SetCurrentDirectory(_previous);
        Directory.Delete(Path, recursive: true);
    }
}
