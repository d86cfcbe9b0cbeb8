using System.Windows.Controls;

namespace QuaroNia
{
    /// <summary>
    /// The room audio settings form that BuildRoomAudioEditor lays out: one combo box a setting,
    /// each item carrying its value in Tag.
    /// </summary>
    public sealed class RoomAudioEditor
    {
        public ComboBox Application;
        public ComboBox Rate;
        public ComboBox Channels;
        public ComboBox Bitrate;
        public ComboBox Fec;
        public ComboBox Dtx;

        /// <summary>The settings as chosen; a combo with nothing selected keeps the default.</summary>
        public RoomAudioDto Build()
        {
            var dto = RoomAudioDto.Default();
            dto.application = (string)Selected(Application, dto.application);
            dto.sample_rate = (int)Selected(Rate, dto.sample_rate);
            dto.channels = (int)Selected(Channels, dto.channels);
            dto.bitrate_kbps = (int)Selected(Bitrate, dto.bitrate_kbps);
            dto.fec = (bool)Selected(Fec, dto.fec);
            dto.dtx = (bool)Selected(Dtx, dto.dtx);
            return dto;
        }

        private static object Selected(ComboBox box, object fallback)
        {
            var item = box != null ? box.SelectedItem as ComboBoxItem : null;
            return item != null && item.Tag != null ? item.Tag : fallback;
        }
    }
}
