/*
 * Checks real-time delivery between two freshly registered users on the test server. A channel
 * message must travel from one ChannelWebSocketService to another, and assigning a task must raise
 * NotificationReceived on the assignee's user events. Each result is captured by a
 * TaskCompletionSource set from an event handler and awaited with a ten-second limit, so a lost
 * event fails the test rather than hanging it.
 */
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.Tests.Stub;

/// <summary>What one user does reaches another over the sockets.</summary>
[Collection("stub")]
public sealed class EventsTests(StubFixture stub)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task A_channel_message_sent_by_one_client_arrives_over_the_socket_at_another()
    {
        var (sender, reader) = (await stub.Server.NewUserAsync("Sender"), await stub.Server.NewUserAsync("Reader"));
        var channel = await sender.ApiClient.CreateChannelAsync(new CreateChannelRequest { Name = "layout" });
        await using var senderSocket = new ChannelWebSocketService();
        await using var readerSocket = new ChannelWebSocketService();
        var received = new TaskCompletionSource<Message>();
        // The handler is attached and the reader connected before the sender sends; TrySetResult
        // keeps only the first message that arrives.
        readerSocket.MessageReceived += m => received.TrySetResult(m);
        await readerSocket.ConnectAsync(channel.Id, reader.TokenStore.AccessToken!, reader.AppSettings.BackendBaseUrl);
        await senderSocket.ConnectAsync(channel.Id, sender.TokenStore.AccessToken!, sender.AppSettings.BackendBaseUrl);

        await senderSocket.SendMessageAsync("scene 12 is ready");

        var message = await received.Task.WaitAsync(Wait);
        // The delivered message carries the text, the sender's display name and the channel id.
        Assert.Equal(("scene 12 is ready", "Sender", channel.Id), (message.Content, message.SenderName, message.ChannelId));
    }

    [Fact]
    public async Task A_task_assigned_to_a_user_raises_NotificationReceived_on_their_client()
    {
        var (lead, artist) = (await stub.Server.NewUserAsync("Lead"), await stub.Server.NewUserAsync("Artist"));
        var notified = new TaskCompletionSource<UserEventNotification>();
        artist.UserEvents.NotificationReceived += n => notified.TrySetResult(n);
        // Polls IsConnected every 50 ms. After ten seconds the token cancels the delay, which
        // throws and fails the test.
        using (var connected = new CancellationTokenSource(Wait))
            while (!artist.UserEvents.IsConnected) await Task.Delay(50, connected.Token);

        var project = await lead.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = "Episode 4" });
        // The lead assigns the new task to the artist. The notification must be of kind
        // task_assigned, carry that task's id and name the lead as actor.
        var task = await lead.ApiClient.CreateTaskAsync(new CreateTaskRequest { ProjectId = project!.Id, Title = "Clean up", AssigneeId = artist.AuthService.CurrentUser!.Id });

        var notification = await notified.Task.WaitAsync(Wait);
        Assert.Equal(("task_assigned", task!.Id, "Lead"), (notification.Kind, notification.TaskId, notification.ActorName));
    }
}
