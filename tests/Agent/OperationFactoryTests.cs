using MelsaRa.SafeErase.Agent;
using MelsaRa.SafeErase.Agent.Operations;
using MelsaRa.SafeErase.Function;

namespace MelsaRa.SafeErase.Tests.Agent;

public class OperationFactoryTests
{
    private const string ClientSid = "S-1-5-21-1000-2000-3000-1001";
    private const string Disk = """ "diskSerialNumber":"WD-1","diskSize":500107862016 """;

    [Theory]
    [InlineData("EraseFreespace", """{"diskId":0,"regionNumber":1,"doFreeSpace":true,"method":5,""" + Disk + ""","partitionOffset":1048576}""", typeof(EraseFreeSpaceAdvancedOperation))]
    [InlineData("ProcessTrash", """{"userSid":"S-1-5-21-1000-2000-3000-1001","method":0}""", typeof(ProcessTrashOperation))]
    [InlineData("RunList", """{"files":["C:\\Temp\\a.tmp"],"method":0,"followLinks":true}""", typeof(RunListOperation))]
    [InlineData("MoveFiles", """{"list":["C:\\Temp\\a.tmp"],"target":"D:\\Moved","method":0}""", typeof(MoveFilesOperation))]
    [InlineData("EraseRegion", """{"driveId":1,"regionNumber":2,"method":6,""" + Disk + ""","partitionOffset":1048576,"partitionSize":1073741824}""", typeof(EraseRegionOperation))]
    [InlineData("EraseDisk", """{"driveId":1,"method":0,"formatAfterErase":true,""" + Disk + "}", typeof(EraseDiskOperation))]
    [InlineData("WhoIsLocking", """{"path":"C:\\Temp\\a.tmp"}""", typeof(WhoIsLockingOperation))]
    [InlineData("DelFromWebcacheV01", """{"path":"C:\\Users\\u\\WebCacheV01.dat","toDelete":"example.org"}""", typeof(DelFromWebcacheV01Operation))]
    [InlineData("GetMillisecondsForGigabyteDeletion", """{"tempfile":"ignored"}""", typeof(GetMillisecondsForGigabyteDeletionOperation))]
    public void EachQueuedRequest_BecomesItsOperation(string messageType, string payload, Type expected)
    {
        var request = AgentRequests.FromWire(messageType, payload);

        var operation = OperationFactory.CreateOperation(request, new SafeEraseEngine(), clientSid: ClientSid);

        Assert.IsType(expected, operation);
        Assert.Equal((request.RequestId, messageType), (operation.RequestId, operation.OperationType));
    }

    [Theory]
    [InlineData("EraseDisk", """{"driveId":1,"method":0}""", "identity of the confirmed disk")]
    [InlineData("EraseRegion", """{"driveId":1,"regionNumber":2,"method":0,""" + Disk + "}", "identity of the confirmed partition")]
    [InlineData("RunList", """{"files":[],"method":0}""", "at least one path")]
    [InlineData("EraseFreespace", """{"diskId":0,"regionNumber":1,"method":42}""", "Unknown erase method: 42")]
    [InlineData("ProcessTrash", """{"userSid":"S-1-5-21-1000-2000-3000-1002","method":0}""", "")]
    [InlineData("WriteToLog", """{"logEntry":"x"}""", "Unknown operation type")]
    public void BadRequest_IsRefusedBeforeItIsQueued(string messageType, string payload, string reason)
    {
        var request = AgentRequests.FromWire(messageType, payload);

        string? refusal;
        try
        {
            var operation = OperationFactory.CreateOperation(request, new SafeEraseEngine(), clientSid: ClientSid);
            refusal = operation.Validate(out var error) ? null : error;
        }
        catch (ArgumentException ex)
        {
            refusal = ex.Message;
        }

        Assert.NotNull(refusal);
        Assert.Contains(reason, refusal);
    }
}
