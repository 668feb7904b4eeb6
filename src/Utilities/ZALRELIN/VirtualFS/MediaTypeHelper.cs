using System;
using System.Collections.Generic;

namespace ZALRELIN.VirtualFS
{
    public static class MediaTypeHelper
    {
        private static readonly Dictionary<string, MediaType> types = CreateTypes();

        /// <summary>
        /// The media type of a file extension given without the dot; Unknown when it is not a media file.
        /// </summary>
        public static MediaType MediaTypeByExtension(string extensionWithoutDot)
        {
            MediaType type;
            if (!string.IsNullOrEmpty(extensionWithoutDot) && types.TryGetValue(extensionWithoutDot.TrimStart('.'), out type))
            {
                return type;
            }
            return MediaType.Unknown;
        }

        private static Dictionary<string, MediaType> CreateTypes()
        {
            Dictionary<string, MediaType> map = new Dictionary<string, MediaType>(StringComparer.OrdinalIgnoreCase);
            Add(map, MediaType.Image, "jpg jpeg jpe png gif bmp tif tiff heic heif webp dng");
            Add(map, MediaType.Video, "mov mp4 m4v 3gp 3g2 avi mkv wmv mpg mpeg");
            Add(map, MediaType.Music, "mp3 m4a m4b aac wav aif aiff caf flac amr ogg opus wma");
            Add(map, MediaType.Document, "txt pdf doc docx xls xlsx ppt pptx numbers pages key zip rtf csv htm html");
            return map;
        }

        private static void Add(Dictionary<string, MediaType> map, MediaType type, string extensions)
        {
            foreach (string extension in extensions.Split(' '))
            {
                map[extension] = type;
            }
        }
    }
}
