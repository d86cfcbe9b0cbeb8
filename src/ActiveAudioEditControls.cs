namespace QuaroNia
{
    /// <summary>The room audio form's values under the names the room creation dialogs read them by.</summary>
    internal static class ActiveAudioEditControls
    {
        /// <summary>The settings chosen in the form.</summary>
        public static RoomAudioDto ToDto(RoomAudioEditor editor)
        {
            return editor != null ? editor.Build() : RoomAudioDto.Default();
        }

        /// <summary>The settings chosen in the form.</summary>
        public static RoomAudioDto Read(this RoomAudioEditor editor)
        {
            return ToDto(editor);
        }
    }
}
