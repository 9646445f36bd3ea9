using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradeAssistant.Core;

public sealed record ReplyProgress(QuestionSet? Request, bool Received, CommunicationItem[] ToReview, GuidedTodo[] Unanswered)
{
    public bool Waiting => !Received && Unanswered.Any(t => t.Status == TodoStatus.Waiting);
}
