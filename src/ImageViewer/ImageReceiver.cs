/*
 * Requests a frame over the serial monitor's port, collects the reply bytes, checks the frame's
 * markers and shows the pixels in the image viewer. RunAsync sends the resolution and a start
 * byte, clears the buffer and turns receiving on. Received then appends each chunk while receiving
 * is on. ConvertToImage waits until a whole frame's worth of bytes is buffered, removes the
 * markers and passes the pixel bytes to SaveBitmap. All state is static and shared, so
 * SetResolution must run before RunAsync for the request to carry a size, and Save writes the last
 * frame shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using MelroFen.Data;
using MelroFen.Dock;
using SkiaSharp;

namespace MelroFen.ImageViewer;

internal class ImageReceiver
{
        /// <summary>
        /// Frame size in pixels, 640x480 until SetResolution changes it.
        /// </summary>
        private static int _width = 640;
        private static int _height = 480;
        /// <summary>
        /// Gate for Received: RunAsync sets it after clearing the buffer, and ConvertToImage clears
        /// it once a full frame's byte count has arrived.
        /// </summary>
        public static bool ReceiveEnable;
        /// <summary>
        /// Low-byte-first copies of the resolution that RunAsync sends; they stay zero until
        /// SetResolution fills them.
        /// </summary>
        private static readonly byte[] WidthRaw = new byte[2];
        private static readonly byte[] HeightRaw = new byte[2];
        private static readonly List<byte> DataBuffer = new();
        /// <summary>
        /// Last decoded frame, shown again after a frame error and written out by Save.
        /// </summary>
        private static Bitmap _bitmap;

        public static async Task RunAsync()
        {
            if (MainDock.SerialMonitor.CurrentPort != null)
            {
                // The request is the command byte, then the height, then the width, each low byte
                // first; for 640x480 it is 101, 0xE0, 0x01, 0x80, 0x02.
                byte[] dataRes =
                {
                    101,
                    HeightRaw[0],
                    HeightRaw[1],
                    WidthRaw[0],
                    WidthRaw[1]
                };
                MainDock.SerialMonitor.CurrentPort.Write(dataRes, 0, 5);
                await Task.Delay(1);
                MainDock.SerialMonitor.CurrentPort.Write(dataRes, 0, 5);
                // The buffer is cleared and receiving turned on before the start byte goes out, so
                // no reply byte is dropped or mixed with stale data.
                byte[] serialData = { 114 };
                DataBuffer.Clear();
                ReceiveEnable = true;
                MainDock.SerialMonitor.CurrentPort.Write(serialData, 0, 1);
            }
        }

        public static void Received(byte[] data)
        {
            if (ReceiveEnable)
            {
                DataBuffer.AddRange(data);
            }
        }

        public static void ConvertToImage()
        {
            // A frame is one 102 header byte, then for each row a 10 marker byte and three bytes
            // per pixel, so 640x480 needs 921600 + 480 + 1 = 922081 bytes.
            if (DataBuffer.Count >= _width * _height * 3 + _height + 1)
            {
                ReceiveEnable = false;
                // i is the pixel column and j the row; the branches below check the header and the
                // row markers and collect three bytes per pixel.
                int i = 0;
                int j = 0;
                bool error = false;
                bool DLE = false;
                bool fFound = false;
                int byteCount = 0;
                List<byte> data = new();
                foreach (byte b in DataBuffer)
                {
                    // Inside a row, every third byte moves to the next column. After the last
                    // column the row advances, and after the last row it wraps to 0, so any later
                    // bytes must begin with a new header.
                    if (i > 0)
                    {
                        data.Add(b);
                        byteCount++;
                        if (byteCount == 3)
                        {
                            if (i < _width - 1)
                                i++;
                            else
                            {
                                i = 0;

                                if (j < _height - 1)
                                    j++;
                                else
                                    j = 0;
                            }
                            byteCount = 0;
                        }
                    }
                    else if (j > 0)
                    {
                        // Start of each row after the first: a 10 marker byte, then the first
                        // pixel, after which i becomes 1 and the row branch above takes over.
                        if (DLE)
                        {
                            data.Add(b);
                            byteCount++;
                            if (byteCount == 3)
                            {
                                i++;
                                DLE = false;
                                byteCount = 0;
                            }
                            continue;
                        }
                        if (b == 10)
                        {
                            DLE = true;
                            continue;
                        }

                        error = true;
                        break;
                    }
                    else if (fFound)
                    {
                        // After the header comes the same marker and first pixel as a row start,
                        // this time for row 0; DLE is shared with the branch above and is reset
                        // once that pixel is complete.
                        if (DLE)
                        {
                            data.Add(b);
                            byteCount++;
                            if (byteCount == 3)
                            {
                                i++;
                                fFound = false;
                                DLE = false;
                                byteCount = 0;
                            }
                            continue;
                        }
                        if (b == 10)
                        {
                            DLE = true;
                            continue;
                        }

                        error = true;
                        break;
                    }
                    else
                    {
                        // At this point only the header byte is accepted; any other byte,
                        // including a marker out of place, stops parsing with an error.
                        if (b == 102)
                            fFound = true;
                        else
                        {
                            error = true;
                            break;
                        }
                    }
                }

                if (error)
                {
                    // On error the buffer is kept and receiving stays off until the next RunAsync; the
                    // viewer keeps its last image and stops waiting.
                    Tools.WriteLine("Frame Error", ConsoleColor.White);
                    MainDock.ImageViewer.UpdateImage(_bitmap);
                    return;
                }

                // data now holds only pixel bytes, with the header and markers removed; SaveBitmap
                // reads at most width*height pixels from it.
                SaveBitmap(data.ToArray());
            }
        }

        public static void SetResolution(int w, int h)
        {
            // Each size is masked to 16 bits when split into bytes, and ConvertToImage starts
            // using the new frame size straight away.
            _width = w;
            _height = h;
            HeightRaw[0] = (byte)(_height & 0xFF);
            HeightRaw[1] = (byte)((_height & 0xFF00) >> 8);
            WidthRaw[0] = (byte)(_width & 0xFF);
            WidthRaw[1] = (byte)((_width & 0xFF00) >> 8);
        }

        public static unsafe void SaveBitmap(byte[] imageData)
        {
            // Four output bytes per pixel; pixels past the end of the supplied data stay zero.
            byte[] arr = new byte[_width * _height * 4];

            int j = 0;
            for (int i = 0; (i < (_width * _height) && imageData.Length >= (i + 1) * 3); i++)
            {
                // Each incoming triple is read as red, green, blue and stored as blue, green, red,
                // alpha; an alpha of 255 makes premultiplied equal to straight alpha.
                arr[j++] = imageData[i * 3 + 2];
                arr[j++] = imageData[(i * 3) + 1];
                arr[j++] = imageData[(i * 3) + 0];
                arr[j++] = 255;
            }
            
            // The array is pinned only for the constructor call, which reads it with a stride of
            // four bytes per pixel.
            fixed (byte* ptr = arr)
            {
                _bitmap = new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, (IntPtr)ptr, new PixelSize(_width, _height), new Vector(96, 96), _width * 4);
            }

            if (_bitmap != null)
            {
                MainDock.ImageViewer.UpdateImage(_bitmap);
            }
        }

        public static void Save(string path)
        {
            Tools.WriteLine("Save " + path, ConsoleColor.White);
            // Nothing is written if no frame has been converted yet, though the message is still
            // logged. Avalonia writes PNG: a .jpg path gets the frame re-encoded as JPEG.
            if (_bitmap == null) return;
            using var png = new MemoryStream();
            _bitmap.Save(png);
            // The extension check ignores case, and any other extension gets the PNG bytes
            // unchanged.
            if (!path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                File.WriteAllBytes(path, png.ToArray());
            else
            {
                using var decoded = SKBitmap.Decode(png.ToArray());
                // The JPEG is encoded at quality 95.
                using var jpg = decoded.Encode(SKEncodedImageFormat.Jpeg, 95);
                File.WriteAllBytes(path, jpg.ToArray());
            }
        }
}
