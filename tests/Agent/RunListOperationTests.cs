using MelsaRa.SafeErase.Agent;
using MelsaRa.SafeErase.Agent.Operations;
using MelsaRa.SafeErase.Function;
using MelsaRa.SafeErase.Function.Agent.Models;

namespace MelsaRa.SafeErase.Tests.Agent;

// SafeEraseEngine's executor is static: the classes that set it never run at the same time.
[Collection("SafeEraseEngine")]
public class RunListOperationTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("se-agentlist-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task RunList_ErasesTheTempFiles_AndReportsEachItem()
    {
        var files = new[] { "a.tmp", "b.tmp" }.Select(name => Path.Combine(_folder, name)).ToArray();
        foreach (var file in files)
        {
            File.WriteAllBytes(file, Enumerable.Repeat((byte)0x5A, 5000).ToArray());
        }
        var request = AgentRequests.FromWire("RunList",
            $$"""{"files":{{Newtonsoft.Json.JsonConvert.SerializeObject(files)}},"method":0}""");
        var operation = (RunListOperation)OperationFactory.CreateOperation(request, new SafeEraseEngine());
        var progress = new List<ProgressUpdate>();
        operation.ProgressChanged += progress.Add;

        var result = await operation.ExecuteAsync(CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Empty(Directory.GetFiles(_folder));
        Assert.Equal(files, progress.Where(p => p.IsItemDone).Select(p => p.CurrentFile).Distinct());
        Assert.DoesNotContain(progress, p => p.ProcessStep == 0);   // RunStart and RunComplete keep their steps
    }
}
