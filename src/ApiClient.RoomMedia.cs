using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuaroNia
{
    /// <summary>The room list and room audio under the names the room dialogs use, and the camera and recording of the current call.</summary>
    public partial class ApiClient
    {
        /// <summary>The rooms as the server lists them (see <see cref="GetRoomsAsync"/>).</summary>
        public Task<List<RoomDto>> RoomsAsync()
        {
            return GetRoomsAsync();
        }

        /// <summary>
        /// Saves the room's audio settings and returns the room as the server now lists it, with
        /// the audio it accepted (room is null when the room is no longer listed).
        /// </summary>
        public async Task<RoomAudioChangeDto> RoomAudioAsync(string roomId, RoomAudioDto audio)
        {
            var accepted = await ChangeRoomAudioAsync(roomId, audio).ConfigureAwait(false);
            var rooms = await GetRoomsAsync().ConfigureAwait(false);
            var room = rooms == null ? null : rooms.Find(r => r.id == roomId);
            if (room != null && room.audio == null) room.audio = accepted;
            return new RoomAudioChangeDto { room = room, audio = accepted };
        }

        /// <summary>Marks this user's current call as a video call, so the other members learn the camera is on.</summary>
        public Task<CallDto> EnableCameraAsync()
        {
            var payload = new Dictionary<string, object>();
            payload["enabled"] = true;
            return SendJsonAsync<CallDto>(HttpMethod.Post, "/v1/calls/current/camera", payload);
        }

        /// <summary>
        /// Sends the recording of the current call, a data URL ("data:audio/webm;codecs=opus;base64,...")
        /// as the audio page gives it, to the person who started the call (to the other member when
        /// that is this user), where it arrives as a voice note.
        /// </summary>
        public Task<string> SendCallRecordingAsync(int durationSeconds, string audioDataUrl)
        {
            const string marker = ";base64,";
            int at = audioDataUrl == null ? -1 : audioDataUrl.IndexOf(marker, StringComparison.Ordinal);
            if (audioDataUrl == null || !audioDataUrl.StartsWith("data:", StringComparison.Ordinal) || at < 0)
                throw new ArgumentException("A gravação não veio no formato esperado.", "audioDataUrl");
            string mime = audioDataUrl.Substring(5, at - 5);
            var payload = new Dictionary<string, object>();
            payload["duration_sec"] = durationSeconds;
            payload["codec"] = mime;
            payload["audio_base64"] = audioDataUrl.Substring(at + marker.Length);
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/calls/current/recording", payload, _audioHttp);
        }
    }

    /// <summary>The answer to a room audio change: the room as listed after it and the audio the server accepted.</summary>
    public class RoomAudioChangeDto
    {
        public RoomDto room { get; set; }
        public RoomAudioDto audio { get; set; }
    }
}
