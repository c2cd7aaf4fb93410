using System.Text;
using MelsaRa.SafeErase.Function.Agent.Communication;
using MelsaRa.SafeErase.Function.Agent.Models;
using MelsaRa.SafeErase.Function.Core;
using Newtonsoft.Json.Linq;

namespace MelsaRa.SafeErase.Tests.Agent;

public class MessageProtocolTests
{
    [Fact]
    public void RequestAndResponse_CrossThePipeAsOneCompactDocumentEach()
    {
        var request = new AgentRequest
        {
            RequestId = "r-1",
            MessageType = "RunList",
            Payload = new Dictionary<string, object>
            {
                ["files"] = new[] { @"C:\Temp\a.tmp", @"C:\Temp\b.tmp" },
                ["method"] = (int)EraseMethod.Zeros,
                ["analyzeOnly"] = false
            },
            ProtocolVersion = 20
        };

        byte[] requestBytes = MessageProtocol.SerializeRequest(request);
        var received = MessageProtocol.DeserializeRequest(requestBytes);

        Assert.DoesNotContain('\n', Encoding.UTF8.GetString(requestBytes));
        Assert.Equal(("r-1", "RunList", 20), (received.RequestId, received.MessageType, received.ProtocolVersion));
        // Arrays arrive as JToken, numbers and flags as plain values: the factory reads both forms
        Assert.Equal(request.Payload["files"], ((JToken)received.Payload!["files"]).ToObject<string[]>());
        Assert.Equal(EraseMethod.Zeros, (EraseMethod)Convert.ToInt32(received.Payload["method"]));
        Assert.False(Convert.ToBoolean(received.Payload["analyzeOnly"]));

        var response = new AgentResponse
        {
            RequestId = received.RequestId,
            MessageType = "Complete",
            Success = true,
            Payload = new Dictionary<string, object> { ["count"] = 2 }
        };

        byte[] responseBytes = MessageProtocol.SerializeResponse(response);
        var answer = MessageProtocol.DeserializeResponse(responseBytes);

        // Unset fields are left out rather than sent as null
        Assert.DoesNotContain("ErrorMessage", Encoding.UTF8.GetString(responseBytes));
        Assert.Equal(("r-1", "Complete", true), (answer.RequestId, answer.MessageType, answer.Success));
        Assert.Null(answer.ErrorCode);
        Assert.Equal(2, Convert.ToInt32(answer.Payload!["count"]));
    }
}
