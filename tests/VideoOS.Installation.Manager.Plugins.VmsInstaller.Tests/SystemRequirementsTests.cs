using System.Reflection;
using System.Text;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;
using Xunit;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Tests;

/// <summary>
/// The system-requirements step: RunChecksAsync applies each batch's results on the WPF
/// dispatcher, which cannot run here, so the tests apply results through the same private
/// ApplyHostResult and end the check as RunChecksAsync does (IsChecking = false).
/// </summary>
public class SystemRequirementsTests
{
    /// <summary>
    /// Static and non-public, so Invoke gets a null target plus the host row and the result as
    /// arguments.
    /// </summary>
    private static readonly MethodInfo ApplyHostResult =
        typeof(SystemRequirementsViewModel).GetMethod("ApplyHostResult", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// Host i gets address 127.0.0.(i+1), which the PDF text check relies on.
    /// </summary>
    private static SystemRequirementsViewModel Create(params string[] hosts) =>
        new(null!, "Recording Server", "1.0",
            hosts.Select((h, i) => new WizardHost(h, $"127.0.0.{i + 1}")).ToList(),
            [new WizardSystemRequirement("OS", "Windows"), new WizardSystemRequirement("RAM", "16 GB")]);

    private static void Apply(SystemRequirementsViewModel vm, string host, WizardHostRequirementsResult? result) =>
        ApplyHostResult.Invoke(null, [vm.HostResults.Single(h => h.HostName == host), result]);

    private static void Finish(SystemRequirementsViewModel vm) =>
        typeof(SystemRequirementsViewModel).GetProperty(nameof(SystemRequirementsViewModel.IsChecking))!.SetValue(vm, false);

    /// <summary>
    /// Requirements are critical unless stated. ActualValue reads ok or low by outcome.
    /// </summary>
    private static WizardRequirementResult Req(string name, bool ok, bool critical = true) =>
        new() { RequirementName = name, IsSatisfied = ok, IsCritical = critical, ActualValue = ok ? "ok" : "low" };

    [Fact]
    public void Results_SortHostsIntoPassReviewFix_AndOnlyPassAndReviewAreEligible()
    {
        var vm = Create("pass", "review", "fix", "silent");
        Apply(vm, "pass", new() { HostName = "pass", AllSatisfied = true, Results = [Req("os", true), Req("RAM", true)] });
        Apply(vm, "review", new() { HostName = "review", AllSatisfied = false, Results = [Req("OS", true), Req("RAM", false, critical: false)] });
        Apply(vm, "fix", new() { HostName = "fix", AllSatisfied = false, Results = [Req("OS", false), Req("RAM", true)] });
        Apply(vm, "silent", null);
        Finish(vm);

        // The review host failed only a non-critical requirement and the fix host a critical one,
        // while the silent host sent nothing. The fix and silent hosts both count as failed,
        // giving 1, 1 and 2.
        Assert.Equal((1, 1, 2), (vm.PassedHostCount, vm.ToReviewHostCount, vm.FailedHostCount));
        Assert.True(vm.CanProceed);
        Assert.Equal(["pass", "review"], vm.EligibleHostNames);
        // Formats 3 and 4: three of the four hosts did not fully pass.
        Assert.Equal(string.Format(Resources.SysReqNotMetFormat, 3, 4), vm.SummaryText);

        var silent = vm.HostResults.Single(h => h.HostName == "silent");
        Assert.Equal(Resources.NoResponseFromAgent, silent.ErrorMessage);
        // A null result turns every expected row into an unsatisfied critical failure, with the
        // no-response message on the host.
        Assert.All(silent.Requirements, r => Assert.True(!r.IsSatisfied && r.IsCritical));
    }

    [Fact]
    public void Results_HostErrorFailsEveryRequirement_UnknownRowsAreAddedAndMissingOnesPass()
    {
        var vm = Create("err", "extra");
        Apply(vm, "err", new() { HostName = "err", ErrorMessage = "agent down" });
        Apply(vm, "extra", new() { HostName = "extra", AllSatisfied = false, Results = [Req("OS", true), Req("Disk", false)] });
        Finish(vm);

        var err = vm.HostResults[0];
        // A host-level error fails every expected row, copies its message onto each, and expands
        // the host.
        Assert.True(err.HasCriticalFailures && err.IsExpanded);
        Assert.All(err.Requirements, r => Assert.Equal("agent down", r.ErrorMessage));

        var extra = vm.HostResults[1];
        // A reported requirement missing from the expected list is appended after them. RAM, not
        // reported, keeps its place.
        Assert.Equal(["OS", "RAM", "Disk"], extra.Requirements.Select(r => r.RequirementName));
        Assert.True(extra.Requirements[1].IsSatisfied); // RAM not reported: not counted as a failure
        // Both hosts now have a critical failure, so no host is eligible and the step cannot
        // proceed.
        Assert.False(vm.CanProceed);
        Assert.Empty(vm.EligibleHostNames);
    }

    [Fact]
    public void PdfReport_XrefOffsetsPointAtTheirObjects()
    {
        var vm = Create("h1", "h2");
        Apply(vm, "h1", new() { HostName = "h1", AllSatisfied = true });
        Apply(vm, "h2", new() { HostName = "h2", AllSatisfied = false, Results = [Req("OS", false)] });
        Finish(vm);
        var path = Path.Combine(Path.GetTempPath(), $"sysreq-{Guid.NewGuid():N}.pdf");
        try
        {
            typeof(SystemRequirementsViewModel).GetMethod("GeneratePdfReport", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(vm, [path]);
            // ASCII decoding keeps each string index equal to its byte offset in the file.
            var pdf = Encoding.ASCII.GetString(File.ReadAllBytes(path));

            Assert.Contains("(h2 - 127.0.0.2 - To Fix) Tj", pdf);
            // The xref keyword begins one character after the newline found, and startxref must
            // name exactly that offset.
            var xref = pdf.IndexOf("\nxref\n", StringComparison.Ordinal) + 1;
            Assert.Equal(xref, int.Parse(pdf[(pdf.LastIndexOf("startxref\n", StringComparison.Ordinal) + 10)..].Split('\n')[0]));
            // Skips the xref keyword, the subsection header and the free entry. The next five
            // lines are objects 1 to 5, each starting with a ten-digit zero-padded byte offset.
            var entries = pdf[xref..].Split('\n').Skip(3).Take(5).ToList();
            for (var i = 0; i < entries.Count; i++)
                Assert.StartsWith($"{i + 1} 0 obj", pdf[int.Parse(entries[i][..10])..]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
