/*
 * Dispatches host requests for citation edit sessions, keeping open sessions and the results of
 * finished commit and reading-list requests keyed by session id. Begin opens a session and cancel
 * drops it. Resume, navigate, move and export act on an open session after its target is
 * validated. Commit and readingList finish a session: it leaves the open set, and its response is
 * cached with a hash of the request. A repeat of the same finishing request gets the cached
 * response back, while a different one for that session is refused.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DorteTo.Word.Host
{
    internal sealed partial class DocumentController
    {
        private readonly dynamic application;
        private readonly Dictionary<string, EditSession> sessions = new Dictionary<string, EditSession>();
        private readonly Dictionary<string, HostResponse> completed = new Dictionary<string, HostResponse>();
        private readonly Dictionary<string, string> completedHashes = new Dictionary<string, string>();

        internal DocumentController(object application)
        {
            this.application = application;
        }

        internal HostResponse Handle(
            HostRequest request,
            string wireFingerprint = null)
        {
            bool idempotent = request.Command == "commit" ||
                              request.Command == "readingList";
            // Only finishing commands need a hash; a fingerprint supplied by the caller takes
            // precedence over hashing the serialized request.
            string hash = idempotent
                ? (wireFingerprint ?? RequestHash(request))
                : "";
            if (request.Command == "begin") return Begin();
            if (request.Command == "cancel")
            {
                sessions.Remove(request.SessionId ?? "");
                return new HostResponse { Ok = true };
            }
            if (idempotent)
            {
                HostResponse completedResponse;
                if (completed.TryGetValue(
                        request.SessionId ?? "",
                        out completedResponse))
                {
                    // Same session id with different content means a second, different save on an
                    // already finished transaction.
                    if (completedHashes[request.SessionId] != hash)
                        throw new InvalidOperationException(
                            "This citation transaction was already saved. " +
                            "Reopen Add / Edit Citation to make further changes.");
                    return completedResponse;
                }
            }
            EditSession session;
            if (!sessions.TryGetValue(request.SessionId ?? "", out session))
                throw new InvalidOperationException(
                    "This citation window has expired. Reopen it from the Word ribbon.");
            ValidateTarget(session);
            // The serialize/deserialize round trip returns a new DocumentView rather than
            // session.View itself.
            if (request.Command == "resume")
                return new HostResponse {
                    Ok = true,
                    Document = FieldCodec.Json().Deserialize<DocumentView>(
                        FieldCodec.Json().Serialize(session.View))
                };
            if (request.Command == "navigate")
                return Navigate(session, request.EditId);
            if (request.Command == "move") return MoveBibliography(session);
            if (request.Command == "export")
                return ExportCopy(session, request.OutputPath);
            if (request.Command != "commit" && request.Command != "readingList")
                throw new InvalidOperationException("Unknown Word operation.");
            HostResponse response = request.Command == "readingList"
                ? CreateReadingList(session, request)
                : Commit(session, request);
            // Removal happens only after the operation returns, so if it throws, the session stays
            // open for a retry.
            sessions.Remove(request.SessionId);
            // At 24 cached results both maps are emptied before adding the new one, so earlier
            // sessions can no longer be replayed.
            if (completed.Count >= 24)
            {
                completed.Clear();
                completedHashes.Clear();
            }
            completed[request.SessionId] = response;
            completedHashes[request.SessionId] = hash;
            return response;
        }

        private static string RequestHash(HostRequest request)
        {
            using (System.Security.Cryptography.SHA256 sha =
                System.Security.Cryptography.SHA256.Create())
            {
                // Base64 of the SHA-256 of the request's JSON encoded as UTF-8.
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    FieldCodec.Json().Serialize(request))));
            }
        }
    }
}
