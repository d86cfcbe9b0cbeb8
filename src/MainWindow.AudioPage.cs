using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs a script in the audio page and returns its result as JSON text; the page's
        /// window.__quaronia calls of the camera, recording and quality checks go through here
        /// (see <see cref="AudioBridge.EvalJsAsync"/>).
        /// </summary>
        private Task<string> EvalJsAsync(string script)
        {
            return _audio.EvalJsAsync(script);
        }
    }
}
