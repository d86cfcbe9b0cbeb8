using System;

namespace QuaroNia
{
    /// <summary>
    /// The outcome of one server call for callers that report a result instead of catching
    /// exceptions: Ok, or the HTTP status (0 when no response came back) with the server's error
    /// text. Two results are equal when both succeeded, or both failed with the same status, so
    /// a result can be compared with <see cref="Forbidden"/> or <see cref="NotFound"/>.
    /// </summary>
    public sealed class ApiResult : IEquatable<ApiResult>
    {
        /// <summary>A refusal by the server (HTTP 403), with no text of its own.</summary>
        public static readonly ApiResult Forbidden = new ApiResult(false, 403, null, null);

        /// <summary>Nothing found on the server (HTTP 404), with no text of its own.</summary>
        public static readonly ApiResult NotFound = new ApiResult(false, 404, null, null);

        private ApiResult(bool ok, int status, string codeError, string message)
        {
            Ok = ok;
            Status = status;
            CodeError = codeError;
            Message = message;
        }

        /// <summary>True when the server accepted the call.</summary>
        public bool Ok { get; }

        /// <summary>The HTTP status of the failure; 0 when the request got no response.</summary>
        public int Status { get; }

        /// <summary>The server's machine-readable code (for example "not_participant"), or the local reason such as "timeout" or "network".</summary>
        public string CodeError { get; }

        /// <summary>The server's error text, when it sent one.</summary>
        public string Message { get; }

        /// <summary>True when the request never got an answer (time-out or no network).</summary>
        public bool NoResponse { get { return !Ok && Status == 0; } }

        /// <summary>A successful call.</summary>
        public static ApiResult Success()
        {
            return new ApiResult(true, 200, null, null);
        }

        /// <summary>
        /// Turns the exception of a failed call into a result: an ApiException keeps its status,
        /// code and text; a time-out or a network error becomes status 0.
        /// </summary>
        public static ApiResult FromException(Exception ex)
        {
            var api = ex as ApiException;
            if (api != null)
                return new ApiResult(false, api.StatusCode, api.Code, api.Code == null ? api.Message : null);
            if (ex is System.Threading.Tasks.TaskCanceledException || ex is TimeoutException)
                return new ApiResult(false, 0, "timeout", null);
            return new ApiResult(false, 0, "network", null);
        }

        public bool Equals(ApiResult other)
        {
            if (ReferenceEquals(other, null)) return false;
            return Ok == other.Ok && (Ok || Status == other.Status);
        }

        public override bool Equals(object obj) { return Equals(obj as ApiResult); }

        public override int GetHashCode() { return Ok ? 1 : Status + 2; }

        public static bool operator ==(ApiResult a, ApiResult b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            return a.Equals(b);
        }

        public static bool operator !=(ApiResult a, ApiResult b) { return !(a == b); }
    }
}
