using System.Collections.Generic;
using System.Windows.Input;

namespace RevitElementHub.ViewModels;

/// <summary>One diagnostic finding, with the files it concerns. <see cref="FixCommand"/> runs the
/// fix right there.</summary>
public sealed class AuditInsight
{
    public string Severity { get; set; }
    public string Title { get; set; }
    public string Detail { get; set; }
    public string FixLabel { get; set; }
    public string ActionKey { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public List<CadFile> Files { get; set; } = new();
    public ICommand FixCommand { get; set; }
}
