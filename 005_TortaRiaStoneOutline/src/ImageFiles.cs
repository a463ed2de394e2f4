/*
 * Reads a file's bytes and decodes them into a three-channel color Mat, ignoring embedded
 * orientation. A missing file or a failed decode throws. The caller owns and must dispose the
 * result.
 */
using System;
using System.IO;
using OpenCvSharp;

namespace TortaRia.StoneOutline;

public static class ImageFiles
{
    public static Mat Read(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("图片文件不存在。", path);
        var data = File.ReadAllBytes(path);
        var image = Cv2.ImDecode(data, ImreadModes.Color | ImreadModes.IgnoreOrientation);
        if (image.Empty())
        {
            image.Dispose();
            throw new InvalidOperationException("图片解码失败：" + path);
        }
        return image;
    }
}
