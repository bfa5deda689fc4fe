/*
 * Holds one new photo to upload: bytes, file name and MIME type, defaulting to JPEG.
 */
using System;

namespace BrireLor.Models
{
    public sealed class ProductPhotoUploadModel
    {
        public byte[] Bytes { get; set; } = Array.Empty<byte>();
        public string FileName { get; set; } = "photo.jpg";
        public string ContentType { get; set; } = "image/jpeg";
    }
}
