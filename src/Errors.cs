using System;

namespace QuaroNia
{
    /// <summary>
    /// Remembers how the last reported server call failed and words failures for the user.
    /// ApiClient's result-returning calls (the admin tools, call invitations) record every
    /// outcome here.
    /// </summary>
    public static class Errors
    {
        private static readonly object Gate = new object();
        private static ApiResult _last;

        /// <summary>The outcome of the last recorded call, or null before any.</summary>
        public static ApiResult Last { get { lock (Gate) return _last; } }

        /// <summary>True when the last recorded call got no answer from the server.</summary>
        public static bool LastWasTimeout { get { var last = Last; return last != null && last.NoResponse; } }

        /// <summary>Stores the outcome of a call and returns it.</summary>
        public static ApiResult Record(ApiResult result)
        {
            lock (Gate) _last = result;
            return result;
        }

        /// <summary>
        /// The sentence for a failure: the prefix, then the server's own text when it sent one,
        /// otherwise a reason for the status. A bare expected result (such as ApiResult.Forbidden
        /// given by a caller that only knows the call failed) takes the text of the last recorded
        /// failure, which is the real reason.
        /// </summary>
        public static string MessageFor(ApiResult result, string prefix)
        {
            var shown = result;
            var last = Last;
            if ((shown == null || (shown.Message == null && shown.CodeError == null)) && last != null && !last.Ok)
                shown = last;
            string reason;
            if (shown == null || shown.Ok) reason = "erro desconhecido";
            else if (!string.IsNullOrEmpty(shown.Message)) reason = shown.Message.TrimEnd('.');
            else if (shown.NoResponse) reason = "sem resposta do servidor";
            else
            {
                switch (shown.Status)
                {
                    case 400: reason = "pedido inválido"; break;
                    case 401: reason = "a sessão expirou, entre de novo"; break;
                    case 403: reason = "somente administradores podem fazer isso"; break;
                    case 404: reason = "não encontrado"; break;
                    case 409: reason = "a situação mudou, atualize e tente de novo"; break;
                    default: reason = shown.CodeError ?? ("erro HTTP " + shown.Status); break;
                }
            }
            return (string.IsNullOrEmpty(prefix) ? "Falha" : prefix) + ": " + reason + ".";
        }
    }
}
