using System;
using System.Text.RegularExpressions;

namespace QuaroNia
{
    /// <summary>
    /// A failed server call. StatusCode and Status are the same HTTP status (0 when the failure
    /// did not come from a response); Code is the server's machine-readable error code, which the
    /// server sends as the whole "detail" text (for example "not_participant").
    /// </summary>
    public class ApiException : Exception
    {
        private static readonly Regex CodePattern = new Regex("^[a-z][a-z0-9_]*$");

        public ApiException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
            Code = message != null && CodePattern.IsMatch(message) ? message : null;
        }

        /// <summary>A client-side failure known only by its code.</summary>
        public ApiException(string code) : this(0, code) { }

        public int StatusCode { get; }

        public int Status { get { return StatusCode; } }

        public string Code { get; }
    }
}
