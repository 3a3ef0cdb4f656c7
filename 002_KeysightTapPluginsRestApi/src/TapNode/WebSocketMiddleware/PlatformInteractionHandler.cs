/*
 * Lets connected WebSocket clients answer OpenTAP user-input requests, by registering itself as
 * the global user-input interface when constructed. RequestUserInput turns the request object into
 * a DObject, broadcasts it to every socket, and blocks on a per-request InteractionHolder kept in
 * _pendingInteractions under a fresh GUID. ReceiveAsync reassembles fragmented text frames per
 * socket, deserializes them and passes them to AnswerPlatformInteraction. That method finds the
 * holder by Id and writes the reply back into the request object. Lookup, answer and removal share
 * lockObject, so a holder is never answered after RequestUserInput has removed and disposed it. An
 * "InteractionEnded" message then tells every client the outcome.
 */
using Microsoft.AspNetCore.Http;
using OpenTap;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Serializers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TraceSource = OpenTap.TraceSource;

namespace Keysight.Tap.Plugins.RestApi.TapNode.WebSocketMiddleware
{
    public class PlatformInteractionHandler : WebSocketHandler, IUserInputInterface
    {
        WebSocketConnectionManager _webSocketConnectionManager;

        /// <summary>
        /// True while at least one RequestUserInput call is still waiting for its answer.
        /// </summary>
        public bool PendingInteractions { get => _pendingInteractions.Count > 0; }

        private readonly ConcurrentDictionary<string, InteractionHolder> _pendingInteractions = new ConcurrentDictionary<string, InteractionHolder>();
        object lockObject = new object();
        const string Identifier = "Id";
        JsonSerializer _serializer = new JsonSerializer();
        /// <summary>
        /// Per-socket buffer for fragmented messages, created in OnConnected and closed in
        /// OnDisconnected.
        /// </summary>
        ConcurrentDictionary<WebSocket, MemoryStream> socketBytes = new ConcurrentDictionary<WebSocket, MemoryStream>();


        public PlatformInteractionHandler(WebSocketConnectionManager webSocketConnectionManager) : base(webSocketConnectionManager)
        {
            UserInput.SetInterface(this);
            _webSocketConnectionManager = webSocketConnectionManager;
        }

        public void RequestUserInput(object requests, TimeSpan timeout, bool modal)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Log.Debug(SocketLog, watch, "Platform interaction received");

            // With no clients the request object is returned unchanged, so its members keep their
            // default values.
            if (_webSocketConnectionManager.GetAll().Count < 1)
            {
                Log.Debug(SocketLog, watch, "No WebSocket clients connected. Returning interactions with default answer.");
                return;
            }

            // The GUID is sent as "Id" and must come back in the answer so that it can be matched
            // to this holder.
            var id = Guid.NewGuid().ToString();
            // create watchable holder
            InteractionHolder holder = new InteractionHolder(requests, id);

            // hold interaction in memory to mirror answer
            _pendingInteractions.TryAdd(id, holder);

            // Create the interaction to be sent over the WebSocket connection
            var dInteraction = ConvertToDInteraction(requests, timeout, id);

            // send the interaction to all sockets listening
            SendInteractionMessage(dInteraction);
            Log.Debug(SocketLog, watch, $"Platform interaction request sent to {_webSocketConnectionManager.GetAll().Count} websocket connections");
            bool answered = false;
            // A zero, negative or MaxValue timeout waits with no limit; for example, 30 seconds
            // waits up to 30000 ms.
            if (timeout.Ticks > 0 && timeout != TimeSpan.MaxValue)
            {
                answered = holder.Answered.WaitOne((int)timeout.TotalMilliseconds);
            }
            else
            {
                answered = holder.Answered.WaitOne();
            }

            // Under the lock no answer is being set while the wait handle is released.
            lock (lockObject)
            {
                // Once the entry is removed, a late answer fails the TryGetValue in
                // AnswerPlatformInteraction, so SetAnswer never touches the disposed handle.
                _pendingInteractions.TryRemove(id, out holder);
                holder.Answered.Dispose();
            }
            // check if other sockets already answered, and notify them that it is answered
            BroadcastInteractionAnswered(id, answered);
            Log.Debug(SocketLog, watch, "Returning platform interaction requests");

            // Only a positive timeout that ran out throws; Cancel also sets the event, so a
            // cancelled request returns normally.
            if (timeout.Ticks > 0 && !answered)
            {
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Tells all clients the interaction is over, so they can drop it whether it was answered
        /// or timed out.
        /// </summary>
        private void BroadcastInteractionAnswered(string id, bool answered)
        {
            DObject dInteraction = new DObject()
            {
                ["InteractionEnded"] = new DObject()
                {
                    ["Answered"] = new DValue(answered),
                    ["Timeout"] = new DValue(!answered)
                },
                [Identifier] = new DValue(id)
            };
            SendInteractionMessage(dInteraction);
        }

        public DObject ConvertToDInteraction(object requests, TimeSpan timeout, string id)
        {
            // Create the Interaction object
            DObject dInteraction = new DObject();
            // TimeSpan.ToString gives, for example, "00:00:30" for 30 seconds.
            dInteraction.Add("Timeout", timeout == TimeSpan.MaxValue ? "Infinite" : timeout.ToString());
            dInteraction.Add("RequestType", "Custom");
            dInteraction.Add(Identifier, id);
            var members = requests.GetType().GetTypeData().GetMembers();

            // A member named "Name" supplies the title and is also included in the request list if
            // the filter lets it through.
            if (members.Any(s => s.Name == "Name"))
                dInteraction["Title"] = new DValue(members.FirstOrDefault(p => p.Name == "Name").GetValue(requests));

            DObject requestList = new DObject();

            foreach (var member in members.Where(Helpers.FilterDefault))
            {
                if (IsHidden(member, requests))
                {
                    continue;
                }
                DataObject value = new DObject();
                AdapterEngine.Reflect(ref value, member, requests);
                string name;
                // The submit member is always sent under the key "Response", and SetAnswer reads
                // that same key back.
                if (member.HasAttribute<SubmitAttribute>())
                    name = "Response";
                else
                    name = member.Name;
                requestList[name] = value;
            }

            // The request list is wrapped as the only element of an array;
            // AnswerPlatformInteraction reads only index 0.
            dInteraction.Add("Requests", new DArray() { requestList });

            return dInteraction;
        }

        /// <summary>
        /// A member is hidden only when it carries an EnabledIf attribute with HideIfDisabled set
        /// and that attribute reports it disabled; members without such an attribute are never
        /// hidden.
        /// </summary>
        public static bool IsHidden(IMemberData memberInfo, object obj)
        {
            var hideIfDisabled = memberInfo.HasAttribute<EnabledIfAttribute>();
            var enabledAttributes = memberInfo.Attributes.OfType<EnabledIfAttribute>().ToList();
            if (hideIfDisabled)
            {
                if (enabledAttributes.Count(o => o.HideIfDisabled) < 1)
                {
                    return false;
                }
                return !EnabledIfAttribute.IsEnabled(memberInfo, obj);
            }
            else
            {
                return false; // If not hidden.
            }
        }

        void SendInteractionMessage(DataObject dInteraction)
        {
            string serialized = _serializer.Serialize(dInteraction);
            // Blocks the calling thread until the message has been sent to every socket.
            SendMessageToAllAsync(serialized).Wait();
        }

        public override Task ReceiveAsync(WebSocket socket, WebSocketReceiveResult result, byte[] buffer)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string response = "";
            // A large message arrives as several frames in the reused buffer; for example, 10000
            // bytes come as 4096 and 4096 bytes, which are appended here, then a last frame of
            // 1808 bytes.
            if (!result.EndOfMessage)
            {
                socketBytes[socket].Write(buffer, 0, result.Count);
                return Task.CompletedTask;
            }
            // A message that fits in one frame is decoded straight from the buffer without
            // touching the stream.
            if (socketBytes[socket].Length == 0)
            {
                response = Encoding.UTF8.GetString(buffer, 0, result.Count);
            }
            else
            {
                socketBytes[socket].Write(buffer, 0, result.Count);
                // GetBuffer may be longer than the data, so only Length bytes are decoded.
                response = Encoding.UTF8.GetString(socketBytes[socket].GetBuffer(), 0, (int)socketBytes[socket].Length);
                // Clears the stream for the next message on this socket.
                socketBytes[socket].SetLength(0);
            }
            Log.Debug(SocketLog, watch, "Platform interaction answer received");
            // A payload that is not a JSON object makes this cast throw, and the middleware's
            // receive loop logs the exception.
            var dResponse = (DObject)_serializer.Deserialize(response);
            if (!AnswerPlatformInteraction(watch, dResponse, _pendingInteractions))
                Log.Warning(SocketLog, watch, "Platform interaction answer was not in correct format");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true only when the Id matches a pending holder, "Requests" is an array whose
        /// first item is an object, and the holder takes the answer.
        /// </summary>
        public bool AnswerPlatformInteraction(Stopwatch watch, DObject dInteraction, ConcurrentDictionary<string, InteractionHolder> pendingInteractions)
        {
            bool answered = false;
            if (dInteraction.ContainsKey(Identifier))
            {
                if (dInteraction[Identifier] is DValue dValue)
                {
                    if (dValue.Value.ToString() is string id)
                    {
                        // Same lock as the removal in RequestUserInput, so the holder cannot be
                        // disposed while it is being answered.
                        lock (lockObject)
                        {
                            if (pendingInteractions.TryGetValue(id, out var holder) && dInteraction.ContainsKey("Requests") && dInteraction["Requests"] is DArray requestList)
                            {
                                try
                                {
                                    if (requestList[0] is DObject customDInteraction && holder.SetAnswer(customDInteraction))
                                    {
                                        answered = true;
                                        Log.Debug(SocketLog, watch, "Platform interaction answer set");
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.Error(SocketLog, e);
                                }
                            }
                        }
                    }
                }
            }
            return answered;
        }

        public override Task OnDisconnected(WebSocket socket)
        {
            if (socketBytes.TryRemove(socket, out var bytes))
                bytes.Close();
            return base.OnDisconnected(socket);
        }

        /// <summary>
        /// Releases every waiting RequestUserInput call; the holders count as answered, so later
        /// client replies are refused.
        /// </summary>
        internal void CancelAll()
        {
            foreach (var kvp in _pendingInteractions)
            {
                kvp.Value.Cancel();
            }
        }

        /// <summary>
        /// Holds one pending request object together with the event that its waiting thread blocks
        /// on.
        /// </summary>
        public class InteractionHolder
        {
            public readonly TraceSource SocketLog = HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);
            public object Request;
            public string Guid;
            public ManualResetEvent Answered;
            /// <summary>
            /// Makes the first answer win; once it is set, SetAnswer returns false.
            /// </summary>
            private bool IsAnswered;

            public InteractionHolder(object requests, string guid)
            {
                Request = requests;
                Guid = guid;
                Answered = new ManualResetEvent(false);
            }

            internal void Cancel()
            {
                IsAnswered = true;
                Answered.Set();
            }

            /// <summary>
            /// Copies the client's values back into Request, using the same member filter and
            /// hidden rule as ConvertToDInteraction; members missing from the reply are skipped.
            /// </summary>
            internal bool SetAnswer(DObject request)
            {
                if (IsAnswered)
                {
                    return false;
                }
                foreach (var memberInfo in Request.GetType().GetTypeData().GetMembers().Where(Helpers.FilterDefault))
                {
                    if (PlatformInteractionHandler.IsHidden(memberInfo, Request))
                    {
                        continue;
                    }
                    if (memberInfo.HasAttribute<SubmitAttribute>() && request.ContainsKey("Response") && request["Response"] is DObject response)
                    {
                        AdapterEngine.ReflectBack<object>(response, memberInfo, ref Request);
                    }
                    else if (!request.ContainsKey(memberInfo.Name) || !(request[memberInfo.Name] is DObject customResponse))
                    {
                        continue;
                    }
                    else
                    {
                        AdapterEngine.ReflectBack<object>(customResponse, memberInfo, ref Request);
                    }
                }
                // Wakes the thread waiting in RequestUserInput.
                Answered.Set();
                IsAnswered = true;
                return true;
            }
        }

        public override Task OnConnected(WebSocket socket, HttpContext context)
        {
            // Must run before any message arrives, because ReceiveAsync indexes
            // socketBytes[socket] directly.
            socketBytes[socket] = new MemoryStream();
            return base.OnConnected(socket, context);
        }

        public override string ToString()
        {
            return "PlatformInteractions";
        }
    }
}
