/*
 * Wraps native image routines from cvint.dll around GDI+ bitmaps to resize, clip, change channel
 * order or pixel format, convert Bayer and YUV 4:2:2 data, overlay images and save them. Most
 * methods follow one path: allocate a destination Bitmap, lock it with LockBits, pass the Scan0
 * pointers with height, width and a row step to a native function, unlock, and return the new
 * bitmap. When an exception is raised inside their try block, they dispose the new bitmap and
 * return null rather than throw. Pixel sources come either as locked Bitmaps, whose Stride is the
 * step, or as raw IntPtr or byte[] buffers, whose step is worked out from the width and the bytes
 * per pixel. X2Bgr and X2Rgb pick a converter by pixel format, and managed code demosaics Bayer
 * data in 2x2 blocks and swaps bytes in packed 3-byte buffers before copying each row into the
 * bitmap's padded stride.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace TALBETIX
{
	/// <summary>
	/// Holds no instance state. Every member except OverlappMultiImage is static, so the class
	/// works as a set of helpers.
	/// </summary>
	public class XBitmap
	{
		/// <summary>
		/// Kernel32 CopyMemory, which copies size bytes from source to dest.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "CopyMemory")]
		internal static extern void CopyMemory(IntPtr dest, IntPtr source, Int32 size);

		/// <summary>
		/// Native encoder behind SaveImageForSpecifiedQuality. That method passes the locked Stride
		/// as step and 1 or 3 as channel, and treats a negative return as failure.
		/// </summary>
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern int SavePicture(string fileName, IntPtr input_data, int input_h, int input_w, int quality = 100, int step = 0, int channel = 3);
		/// <summary>
		/// The zcv_ imports take the input and output pointers, then the height before the width,
		/// then a step. Callers in this class pass either a locked Stride or a step computed from
		/// the width of a raw buffer.
		/// </summary>
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_gray2bgr(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		/// <summary>
		/// The byte[] overloads of an entry point let a managed array be passed where the IntPtr
		/// versions take unmanaged memory.
		/// </summary>
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_gray2bgr(byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_gray2rgb(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_rgb2gray(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bgr2gray(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_rgb2bgr(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bgr2rgb(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_argb2bgr(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_argb2rgb(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		
		/// <summary>
		/// Bayer imports take an extra mode argument. The wrappers below pass it on unchanged from
		/// their own callers, defaulting to 0.
		/// </summary>
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayerbg2bgr(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayerbg2bgr(Byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayerrg2bgr(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayerrg2bgr(Byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);

		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayergb2bgr(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayergb2bgr(Byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayergr2bgr(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayergr2bgr(Byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);


		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayerbg2rgb(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayerbg2rgb(Byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayerrg2rgb(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayerrg2rgb(Byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);

		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayergb2rgb(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayergb2rgb(Byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayergr2rgb(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_bayergr2rgb(Byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0, int mode = 0);

		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_rgb2bgr(Byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_yuv4222bgr(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_yuv4222bgr(Byte[] input_data, IntPtr output_data, int input_h, int input_w, int step = 0);
		/// <summary>
		/// Called by OverlappMaskImage, with the 24-bit background as the first buffer and the
		/// 8-bit mask as the second.
		/// </summary>
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_overlap_mask(IntPtr back_data, IntPtr front_data, int input_h, int input_w, int step = 0);

		/// <summary>
		/// The destination height and width follow the source ones, then a channel count. Callers
		/// here pass 1 for 8-bit indexed and 3 for 24-bit.
		/// </summary>
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_resize(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int dsth, int dstw, int channel = 3);

		/// <summary>
		/// Called only by ResizeBitmapWithPadding, with channel 3 and padding 0.
		/// </summary>
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_resize_with_padding(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int dsth, int dstw, int channel = 3, int padding = 0);

		/// <summary>
		/// The corner is given as x then y, but the size as height then width.
		/// </summary>
		[DllImport("cvint.dll", CallingConvention = CallingConvention.StdCall)]
		static extern void zcv_clip(IntPtr input_data, IntPtr output_data, int input_h, int input_w, int dstx, int dsty, int dsth, int dstw, int channel = 3);

		/// <summary>
		/// Scales source into a new 24-bit bitmap of w by h, each first rounded down to a multiple
		/// of 4, so 641 becomes 640. The bitmap is created before the try. An exception from the
		/// constructor, such as a size under 4 that rounds to 0, reaches the caller. Failures
		/// inside the try dispose the bitmap and return null.
		/// </summary>
		public static Bitmap ResizeBitmapWithPadding(Bitmap source, int w, int h)
		{
			w -= (w % 4);
			h -= (h % 4);
			Bitmap bitmap = new Bitmap(w,h, PixelFormat.Format24bppRgb);
			try
			{
				// The source is locked in its own pixel format, but channel 3 is passed to the
				// native call whatever that format is.
				BitmapData SourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
				BitmapData bi = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);

				zcv_resize_with_padding(SourceData.Scan0, bi.Scan0, source.Height, source.Width, h, w, 3, 0);
				bitmap.UnlockBits(bi);
				source.UnlockBits(SourceData);
				return bitmap;
			}
			catch (Exception e)
			{
				if (bitmap != null) { bitmap.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Resizes an 8-bit indexed or 24-bit bitmap to w by h, keeping its format. Any other
		/// format returns null without an exception.
		/// </summary>
		public static Bitmap ResizeImage(Bitmap bmpSource, int w, int h)
		{
			if(bmpSource.PixelFormat != PixelFormat.Format8bppIndexed && bmpSource.PixelFormat != PixelFormat.Format24bppRgb)
			{
				return null;
			}
			// Starts as null so the catch can tell whether a bitmap was created before the
			// failure.
			Bitmap bitmap = null;
			try
			{
				// The same-size check comes before rounding. A 641x480 request on a 641x480 source
				// returns a 641-wide clone, while 641x400 yields a 640x400 result.
				if (w == bmpSource.Width && h == bmpSource.Height) return bmpSource.Clone(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), bmpSource.PixelFormat);
				w -= (w % 4);
				h -= (h % 4);
				bitmap = new Bitmap(w, h, bmpSource.PixelFormat);
				// An indexed result needs the source palette. Without it, its index values would
				// map through the new bitmap's default palette.
				if (bmpSource.PixelFormat == PixelFormat.Format8bppIndexed) { bitmap.Palette = bmpSource.Palette; }
				BitmapData SourceData = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);
				BitmapData bi = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);

				// The rounded bitmap.Height and bitmap.Width are passed, not the requested h and
				// w. Channel is 1 byte per pixel for indexed and 3 for 24-bit.
				zcv_resize(SourceData.Scan0, bi.Scan0, bmpSource.Height, bmpSource.Width, bitmap.Height, bitmap.Width, bmpSource.PixelFormat == PixelFormat.Format8bppIndexed ? 1 : 3);
				bitmap.UnlockBits(bi);
				bmpSource.UnlockBits(SourceData);
				return bitmap;
			}
			catch (Exception e)
			{
				// Any failure here, including a zero size after rounding, disposes the partial
				// result and returns null.
				if (bitmap != null) { bitmap.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Copies the w by h region whose top-left corner is (x, y) out of an 8-bit indexed or
		/// 24-bit bitmap. Other formats, or a region that runs past the right or bottom edge,
		/// return null.
		/// </summary>
		public static Bitmap ClipImage(Bitmap bmpSource, int x, int y, int w, int h)
		{
			if (bmpSource.PixelFormat != PixelFormat.Format8bppIndexed && bmpSource.PixelFormat != PixelFormat.Format24bppRgb)
			{
				return null;
			}
			// Bounds are checked on the caller's values before rounding. Rounding only lowers
			// them, so the rounded region stays inside the source.
			if (x + w > bmpSource.Width || y + h > bmpSource.Height)
			{
				return null;
			}
			Bitmap bitmap = null;
			try
			{
				// Only w and h are compared here. Since the edge check passed, w equal to Width
				// leaves no room for a positive x, and the same holds for y.
				if (w == bmpSource.Width && h == bmpSource.Height) return bmpSource.Clone(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), bmpSource.PixelFormat);
				// All four values are rounded down to a multiple of 4, which can move the corner.
				// For example, x 10, y 7, w 101, h 50 become 8, 4, 100, 48.
				x -= (x % 4);
				y -= (y % 4);
				w -= (w % 4);
				h -= (h % 4);
				bitmap = new Bitmap(w, h, bmpSource.PixelFormat);
				if (bmpSource.PixelFormat == PixelFormat.Format8bppIndexed) { bitmap.Palette = bmpSource.Palette; }
				BitmapData SourceData = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);
				BitmapData bi = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);

				// Arguments go as source height and width, then x and y, then the rounded height
				// and width.
				zcv_clip(SourceData.Scan0, bi.Scan0, bmpSource.Height, bmpSource.Width, x, y, bitmap.Height, bitmap.Width, bmpSource.PixelFormat == PixelFormat.Format8bppIndexed ? 1 : 3);
				bitmap.UnlockBits(bi);
				bmpSource.UnlockBits(SourceData);
				return bitmap;
			}
			catch (Exception e)
			{
				if (bitmap != null) { bitmap.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Wraps a raw gray buffer of w by h bytes in a new 24-bit bitmap. The step passed is w,
		/// which is the row length of a one-byte-per-pixel buffer with no row padding.
		/// </summary>
		public static Bitmap Gray2Bgr(IntPtr source, int w, int h)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_gray2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Same as the pointer overload, with the gray pixels read from a managed array laid out
		/// the same way.
		/// </summary>
		public static Bitmap Gray2Bgr(byte[] source, int w, int h)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_gray2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Wraps a raw buffer of 3 bytes per pixel. The step is w*3, so a 100-pixel-wide source
		/// goes with a step of 300.
		/// </summary>
		public static Bitmap Rgb2Bgr(IntPtr source, int w, int h)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_rgb2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width*3);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Managed-array form of the overload above, with the same w*3 step.
		/// </summary>
		public static Bitmap Rgb2Bgr(byte[] source, int w, int h)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_rgb2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width * 3);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Same pattern as Rgb2Bgr(IntPtr) but calls zcv_bgr2rgb, also with a w*3 step.
		/// </summary>
		public static Bitmap Bgr2Rgb(IntPtr source, int w, int h)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bgr2rgb(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width * 3);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Packed YUV 4:2:2 takes two bytes per pixel, so the step passed is w*2, which is 1280 for
		/// a 640-pixel row.
		/// </summary>
		public static Bitmap Yuv422To24Bgr(IntPtr source, int w, int h)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_yuv4222bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width * 2);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		/// <summary>
		/// Managed-array form with the same w*2 step.
		/// </summary>
		public static Bitmap Yuv422To24Bgr(byte[] source, int w, int h)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_yuv4222bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width * 2);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Fills the bitmap in one native call, then changes its channel order with a second call
		/// on the same buffer.
		/// </summary>
		public static Bitmap Yuv422To24Rgb(IntPtr source, int w, int h)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_yuv4222bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width * 2);
				// Input and output are the same locked buffer. The step is the bitmap's Stride
				// rather than w*2, because the data now sits in the padded 24-bit rows.
				zcv_bgr2rgb(bi.Scan0, bi.Scan0, colorBmp.Height, colorBmp.Width, bi.Stride);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		/// <summary>
		/// Managed-array form; the second call still works in place on the locked bitmap buffer.
		/// </summary>
		public static Bitmap Yuv422To24Rgb(byte[] source, int w, int h)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_yuv4222bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width * 2);
				zcv_bgr2rgb(bi.Scan0, bi.Scan0, colorBmp.Height, colorBmp.Width, bi.Stride);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Each Bayer wrapper makes a w by h 24-bit bitmap and passes a step of w, one byte per raw
		/// sample, along with mode unchanged. The pattern in the name picks the native entry point,
		/// and the BGR and RGB groups differ only in which import they call.
		/// </summary>
		public static Bitmap BayerBgTo24Bgr(IntPtr source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayerbg2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		/// <summary>
		/// Managed-array form of the BG-to-BGR wrapper, with the same step of w.
		/// </summary>
		public static Bitmap BayerBgTo24Bgr(byte[] source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayerbg2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// RG pattern with the same arguments as BayerBgTo24Bgr.
		/// </summary>
		public static Bitmap BayerRgTo24Bgr(IntPtr source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayerrg2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		public static Bitmap BayerRgTo24Bgr(byte[] source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayerrg2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// GR pattern with the same arguments as BayerBgTo24Bgr.
		/// </summary>
		public static Bitmap BayerGrTo24Bgr(IntPtr source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayergr2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		public static Bitmap BayerGrTo24Bgr(byte[] source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayergr2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// GB pattern with the same arguments as BayerBgTo24Bgr.
		/// </summary>
		public static Bitmap BayerGbTo24Bgr(IntPtr source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayergb2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		public static Bitmap BayerGbTo24Bgr(byte[] source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayergb2bgr(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		/// <summary>
		/// The RGB group calls the *2rgb imports with the same arguments as the matching BGR
		/// wrapper.
		/// </summary>
		public static Bitmap BayerRgTo24Rgb(IntPtr source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayerrg2rgb(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		public static Bitmap BayerRgTo24Rgb(byte[] source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayerrg2rgb(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		public static Bitmap BayerBgTo24Rgb(IntPtr source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayerbg2rgb(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		public static Bitmap BayerBgTo24Rgb(byte[] source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayerbg2rgb(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		public static Bitmap BayerGbTo24Rgb(IntPtr source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayergb2rgb(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		public static Bitmap BayerGbTo24Rgb(byte[] source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayergb2rgb(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		public static Bitmap BayerGrTo24Rgb(IntPtr source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayergr2rgb(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}
		public static Bitmap BayerGrTo24Rgb(byte[] source, int w, int h, int mode = 0)
		{
			Bitmap colorBmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bayergr2rgb(source, bi.Scan0, colorBmp.Height, colorBmp.Width, colorBmp.Width, mode);
				colorBmp.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Expands an 8-bit bitmap to 24-bit. A source that is already 24-bit is returned as a
		/// clone, not converted. Any other format also goes to zcv_gray2bgr, with its own Stride as
		/// step.
		/// </summary>
		public static Bitmap Gray2Bgr(Bitmap bmpSource)
		{
			if (bmpSource.PixelFormat == PixelFormat.Format24bppRgb)
			{
				return (Bitmap)bmpSource.Clone();
			}
			Bitmap colorBmp = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);
				BitmapData ci = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				// The source Stride is passed because 8-bit rows are padded to a multiple of 4
				// bytes; width 641 gives a Stride of 644.
				zcv_gray2bgr(bi.Scan0, ci.Scan0, colorBmp.Height, colorBmp.Width, bi.Stride);
				colorBmp.UnlockBits(ci);
				bmpSource.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Same as Gray2Bgr(Bitmap) but through zcv_gray2rgb.
		/// </summary>
		public static Bitmap Gray2Rgb(Bitmap bmpSource)
		{
			if (bmpSource.PixelFormat == PixelFormat.Format24bppRgb)
			{
				return (Bitmap)bmpSource.Clone();
			}
			Bitmap colorBmp = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);
				BitmapData ci = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_gray2rgb(bi.Scan0, ci.Scan0, colorBmp.Height, colorBmp.Width, bi.Stride);
				colorBmp.UnlockBits(ci);
				bmpSource.UnlockBits(bi);
				return colorBmp;
			}
			catch(Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Reduces a color bitmap to a new 8-bit indexed one. A source that is already 8-bit
		/// indexed is cloned instead.
		/// </summary>
		public static Bitmap Rgb2Gray(Bitmap bmpSource)
		{
			if(bmpSource.PixelFormat == PixelFormat.Format8bppIndexed){
				return (Bitmap)bmpSource.Clone();
			}
			Bitmap colorBmp = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format8bppIndexed);
			try
			{
				// Palette returns a copy, so the gray ramp is built on that copy and then assigned
				// back. Without the assignment the bitmap keeps its default palette. Entry i is
				// (i, i, i), so a stored byte of 200 shows as gray 200.
				ColorPalette palette = colorBmp.Palette;
				for (int i = 0; i < 256; i++)
				{
					palette.Entries[i] = Color.FromArgb(i, i, i);
				}
				colorBmp.Palette = palette;
				BitmapData bi = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);
				BitmapData ci = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_rgb2gray(bi.Scan0, ci.Scan0, colorBmp.Height, colorBmp.Width, bi.Stride);
				colorBmp.UnlockBits(ci);
				bmpSource.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Same as Rgb2Gray but through zcv_bgr2gray.
		/// </summary>
		public static Bitmap Bgr2Gray(Bitmap bmpSource)
		{
			if (bmpSource.PixelFormat == PixelFormat.Format8bppIndexed)
			{
				return (Bitmap)bmpSource.Clone();
			}
			Bitmap colorBmp = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format8bppIndexed);
			try
			{
				ColorPalette palette = colorBmp.Palette;
				for (int i = 0; i < 256; i++)
				{
					palette.Entries[i] = Color.FromArgb(i, i, i);
				}
				colorBmp.Palette = palette;
				BitmapData bi = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);
				BitmapData ci = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bgr2gray(bi.Scan0, ci.Scan0, colorBmp.Height, colorBmp.Width, bi.Stride);
				colorBmp.UnlockBits(ci);
				bmpSource.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Writes a new 24-bit bitmap with the channel order swapped. An 8-bit indexed source is
		/// expanded by Gray2Bgr instead.
		/// </summary>
		public static Bitmap Rgb2Bgr(Bitmap bmpSource)
		{
			if(bmpSource.PixelFormat == PixelFormat.Format8bppIndexed)
			{
				return Gray2Bgr(bmpSource);
			}
			Bitmap colorBmp = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);
				BitmapData ci = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				// The source Stride is passed. For a 24-bit source of width 641 that is 1924, not
				// 1923.
				zcv_rgb2bgr(bi.Scan0, ci.Scan0, colorBmp.Height, colorBmp.Width, bi.Stride);
				colorBmp.UnlockBits(ci);
				bmpSource.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Mirror of Rgb2Bgr(Bitmap) through zcv_bgr2rgb, with 8-bit indexed sources going to
		/// Gray2Rgb.
		/// </summary>
		public static Bitmap Bgr2Rgb(Bitmap bmpSource)
		{
			if (bmpSource.PixelFormat == PixelFormat.Format8bppIndexed)
			{
				return Gray2Rgb(bmpSource);
			}
			Bitmap colorBmp = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);
				BitmapData ci = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_bgr2rgb(bi.Scan0, ci.Scan0, colorBmp.Height, colorBmp.Width, bi.Stride);
				colorBmp.UnlockBits(ci);
				bmpSource.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Converts a 32-bit source into a new 24-bit bitmap, with the source Stride as step (4
		/// bytes per pixel, 2560 for width 640). An 8-bit indexed source goes to Gray2Bgr.
		/// </summary>
		public static Bitmap Argb2Bgr(Bitmap bmpSource)
		{
			if (bmpSource.PixelFormat == PixelFormat.Format8bppIndexed)
			{
				return Gray2Bgr(bmpSource);
			}
			Bitmap colorBmp = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);
				BitmapData ci = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_argb2bgr(bi.Scan0, ci.Scan0, colorBmp.Height, colorBmp.Width, bi.Stride);
				colorBmp.UnlockBits(ci);
				bmpSource.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Same pattern through zcv_argb2rgb; an 8-bit indexed source goes to Gray2Bgr.
		/// </summary>
		public static Bitmap Argb2Rgb(Bitmap bmpSource)
		{
			if (bmpSource.PixelFormat == PixelFormat.Format8bppIndexed)
			{
				return Gray2Bgr(bmpSource);
			}
			Bitmap colorBmp = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format24bppRgb);
			try
			{
				BitmapData bi = bmpSource.LockBits(new Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, bmpSource.PixelFormat);
				BitmapData ci = colorBmp.LockBits(new Rectangle(0, 0, colorBmp.Width, colorBmp.Height), ImageLockMode.ReadWrite, colorBmp.PixelFormat);
				zcv_argb2rgb(bi.Scan0, ci.Scan0, colorBmp.Height, colorBmp.Width, bi.Stride);
				colorBmp.UnlockBits(ci);
				bmpSource.UnlockBits(bi);
				return colorBmp;
			}
			catch (Exception e)
			{
				if (colorBmp != null) { colorBmp.Dispose(); }
			}
			return null;
		}

		/// <summary>
		/// Chooses a converter by format. 8-bit indexed goes to Gray2Bgr, 32-bit RGB or ARGB to
		/// Argb2Bgr, and every other format to Rgb2Bgr.
		/// </summary>
		public static Bitmap X2Bgr(Bitmap bmpSource)
		{
			if (bmpSource.PixelFormat == PixelFormat.Format8bppIndexed)
			{
				return Gray2Bgr(bmpSource);
			}
			if (bmpSource.PixelFormat == PixelFormat.Format32bppRgb || bmpSource.PixelFormat == PixelFormat.Format32bppArgb)
			{
				return Argb2Bgr(bmpSource);
			}
			else
			{
				return Rgb2Bgr(bmpSource);
			}
		}

		/// <summary>
		/// Chooses by format like X2Bgr, except that any format other than 8-bit indexed or 32-bit
		/// is returned as a clone with no channel change.
		/// </summary>
		public static Bitmap X2Rgb(Bitmap bmpSource)
		{
			if (bmpSource.PixelFormat == PixelFormat.Format8bppIndexed)
			{
				return Gray2Rgb(bmpSource);
			}
			if (bmpSource.PixelFormat == PixelFormat.Format32bppRgb || bmpSource.PixelFormat == PixelFormat.Format32bppArgb)
			{
				return Argb2Rgb(bmpSource);
			}
			else
			{
				return (Bitmap)bmpSource.Clone();
			}
		}


		/// <summary>
		/// Encodes the bitmap to an in-memory JPEG at the given quality, 30 by default. It returns
		/// a new bitmap decoded from that stream, so the result carries the compression.
		/// </summary>
		public static Bitmap CompressImageWithQuality(Bitmap bitmap, int quality = 30)
		{
			EncoderParameters encoderParameters = new EncoderParameters(1);
			encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
			MemoryStream ms = new MemoryStream();
			ImageCodecInfo jpegEncoder = null;
			// The encoder is the first one whose FormatDescription equals "JPEG" exactly; the loop
			// stops at that match.
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
			for (int i = 0; i < encoders.Length; i++)
			{
				if (encoders[i].FormatDescription.Equals("JPEG"))
				{
					jpegEncoder = encoders[i];
					break;
				}
			}
			bitmap.Save(ms, jpegEncoder, encoderParameters);
			// The stream is left open because a Bitmap built from a stream needs that stream for
			// its whole lifetime.
			return new Bitmap(ms);
		}

		/// <summary>
		/// Applies an 8-bit indexed mask to a 24-bit background in place through zcv_overlap_mask.
		/// Unequal sizes or other pixel formats make it return without any change and without an
		/// error.
		/// </summary>
		public static void OverlappMaskImage(Bitmap background, Bitmap foreground)
		{
			if(background.Size != foreground.Size) { return; }
			if(foreground.PixelFormat != PixelFormat.Format8bppIndexed) { return; }
			if(background.PixelFormat != PixelFormat.Format24bppRgb) { return; }
			
			BitmapData bi = foreground.LockBits(new Rectangle(0, 0, foreground.Width, foreground.Height), ImageLockMode.ReadOnly, foreground.PixelFormat);
	
			BitmapData ci = background.LockBits(new Rectangle(0, 0, background.Width, background.Height), ImageLockMode.ReadWrite, background.PixelFormat);
			// The step passed is the background's Stride.
			zcv_overlap_mask(ci.Scan0, bi.Scan0, background.Height, background.Width, ci.Stride);
			background.UnlockBits(ci);
			foreground.UnlockBits(bi);
			return;
		}

		/// <summary>
		/// Draws fontground over background at the origin and returns the same background object,
		/// now changed; no new bitmap is created. Unequal sizes throw ArgumentException, and
		/// Graphics.FromImage throws for an indexed background.
		/// </summary>
		public static Bitmap OverlappImage(Bitmap background, Bitmap fontground)
		{
			if (background.Size != fontground.Size)
			{
				throw new ArgumentException("background size != fontground size");
			}
			// The using block disposes the Graphics before background is returned.
			using (Graphics grfx = Graphics.FromImage(background))
			{
				grfx.DrawImage(fontground, new Point(0, 0));
			}
			return background;
		}

		/// <summary>
		/// Layers every image onto the first, in order, and returns it. For a, b, c: step 0 draws b
		/// onto a and stores a in slot 1; step 1 draws c onto slot 1, which is a; a is returned.
		/// The array passed in is changed, and every slot after the first ends up referring to a.
		/// </summary>
		public Bitmap OverlappMultiImage(params Bitmap[] aImages)
		{
			if(aImages.Length == 0)
			{
				throw new ArgumentException();
			}
			// A single image is returned as it is, with no drawing and no copy.
			if(aImages.Length == 1) { return aImages[0]; }
			// A size mismatch throws from OverlappImage part way through, and the images already
			// drawn stay on the first one.
			for(int i=0; i<aImages.Length - 1; ++i)
			{
				aImages[i + 1] = OverlappImage(aImages[i], aImages[i+1]);
			}
			return aImages[aImages.Length - 1];
		}

		/// <summary>
		/// Saves the bitmap's locked pixels through the native SavePicture, passing the quality
		/// unchanged (100 by default). It returns true only when that call returns zero or more. A
		/// null bitmap returns false without logging.
		/// </summary>
		public static bool SaveImageForSpecifiedQuality(Bitmap bmp, string savePath, int imageQualityValue = 100)
		{
			bool bRet = false;
			if (bmp != null)
			{
				// The lock is taken outside the try, so a LockBits failure reaches the caller.
				// Once locked, the UnlockBits after the catch runs on both the success and the
				// failure path.
				BitmapData SourceData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
				try
				{
					// Channel is 1 for 8-bit indexed and 3 for every other format, including
					// 32-bit.
					int channel = 3;
					if(bmp.PixelFormat == PixelFormat.Format8bppIndexed)
					{
						channel = 1;
					}
					int nRet = SavePicture(savePath, SourceData.Scan0, bmp.Height, bmp.Width, imageQualityValue, SourceData.Stride, channel);
					if (nRet >= 0)
					{
						bRet = true;
					}
					else
					{
						Log.Write("[SavePicture] " + savePath + " return value is " + nRet);						
					}		  
				} 
				catch (Exception ex)
				{
					Log.Write("[SavePicture] " + savePath + " has exception: " + ex.ToString());
					bRet = false;
				}
				bmp.UnlockBits(SourceData);
			}
			return bRet;
		}

		/// <summary>
		/// Demosaics one 2x2 block whose top-left sample is (x, y) in an 8-bit buffer of width
		/// bytes per row. It writes 3 bytes per pixel into a packed destination of width*3 bytes
		/// per row. Each pixel keeps its own sample in one byte (byte 1 for (x, y) and (x+1, y+1),
		/// byte 2 for (x, y+1), byte 0 for (x+1, y)) and fills its other bytes from neighbor
		/// averages. It reads rows y-1 to y+2 and columns x-1 to x+2, so x and y must be at least
		/// 1, and x+2 and y+2 must be inside.
		/// </summary>
		public static unsafe void bayer_bilinear(IntPtr pBayer, IntPtr pRGB24, int width,  int x, int y)
		{
			// All three factors are 1, so each write is the plain average. The clamp to 255 can
			// only act if a factor is raised above 1.
			float R1 = 1f;
			float G1 = 1f;
			float B1 = 1f;
			float fTemp;
			byte* pSrc = (byte*)pBayer.ToPointer();
			byte* pDest = (byte*)pRGB24.ToPointer();
			// The sum is taken in integer arithmetic and divided before the float multiply, so
			// averages truncate (101 and 100 give 100). Byte 2 of (x, y) averages the samples
			// above and below it.
			fTemp = ((uint)pSrc[x + width * (y + 1)] + pSrc[x + width * (y - 1)]) / 2 * R1;
			if (fTemp > 255) fTemp = 255;
			pDest[2 + 3 * (x + width * y)] = (byte)fTemp;
			fTemp = ((uint)pSrc[x + width * y]) * G1;
			if (fTemp > 255) fTemp = 255;
			pDest[1 + 3 * (x + width * (y))] = (byte)fTemp;
			// Byte 0 of (x, y) averages the samples to its left and right.
			fTemp = ((uint)pSrc[(x - 1) + width * (y)] + pSrc[(x + 1) + width * (y)]) / 2 * B1;
			if (fTemp > 255) fTemp = 255;
			pDest[3 * (x + width * y)] = (byte)fTemp;
			// Pixel (x, y+1) gets its own sample for byte 2, its four edge neighbors for byte 1
			// and its four diagonals for byte 0. For example, 10, 20, 30 and 41 give 101 / 4 = 25.
			fTemp = ((uint)pSrc[x + width * (y + 1)]) * R1;
			if (fTemp > 255) fTemp = 255;
			pDest[2 + 3 * (x + width * (y + 1))] = (byte)fTemp;
			fTemp = (((uint)(pSrc[x + width * (y)] + pSrc[x + width * (y + 2)] + pSrc[(x - 1) + width * (y + 1)] + pSrc[(x + 1) + width * (y + 1)]))) / 4 * G1;
			if (fTemp > 255) fTemp = 255;
			pDest[1 + 3 * (x + width * (y + 1))] = (byte)fTemp;
			fTemp = (((uint)(pSrc[(x + 1) + width * (y)] + pSrc[(x - 1) + width * (y)] + pSrc[(x + 1) + width * (y + 2)] + pSrc[(x - 1) + width * (y + 2)]))) / 4 * B1;
			if (fTemp > 255) fTemp = 255;
			pDest[3 * (x + width * (y + 1))] = (byte)fTemp;
			// Pixel (x+1, y): byte 2 comes from its four diagonals at columns x and x+2 on rows
			// y-1 and y+1, byte 1 from its four edge neighbors, and byte 0 from its own sample.
			fTemp = ((uint)(pSrc[x + width * (y + 1)] + pSrc[(x + 2) + width * (y + 1)] + pSrc[x + width * (y - 1)] + pSrc[(x + 2) + width * (y - 1)])) / 4 * R1;
			if (fTemp > 255) fTemp = 255;
			pDest[2 + 3 * ((x + 1) + width * (y))] = (byte)fTemp;
			fTemp = (((uint)(pSrc[x + width * (y)] + pSrc[(x + 2) + width * (y)] + pSrc[(x + 1) + width * (y - 1)] + pSrc[(x + 1) + width * (y + 1)]))) / 4 * G1;
			if (fTemp > 255) fTemp = 255;
			pDest[1 + 3 * ((x + 1) + width * (y))] = (byte)fTemp;
			fTemp = ((uint)pSrc[(x + 1) + width * (y)]) * B1;
			if (fTemp > 255) fTemp = 255;
			pDest[3 * ((x + 1) + width * (y))] = (byte)fTemp;
			// Pixel (x+1, y+1): byte 2 averages its left and right samples, byte 1 is its own
			// sample, and byte 0 averages the samples above and below.
			fTemp = ((uint)(pSrc[x + width * (y + 1)] + pSrc[(x + 2) + width * (y + 1)])) / 2 * R1;
			if (fTemp > 255) fTemp = 255;
			pDest[2 + 3 * ((x + 1) + width * (y + 1))] = (byte)fTemp;
			fTemp = ((uint)pSrc[(x + 1) + width * (y + 1)]) * G1;
			if (fTemp > 255) fTemp = 255;
			pDest[1 + 3 * ((x + 1) + width * (y + 1))] = (byte)fTemp;
			fTemp = ((uint)(pSrc[(x + 1) + width * (y)] + pSrc[(x + 1) + width * (y + 2)])) / 2 * B1;
			if (fTemp > 255) fTemp = 255;
			pDest[3 * ((x + 1) + width * (y + 1))] = (byte)fTemp;
		}

		/// <summary>
		/// Demosaics in steps of 2x2 blocks. Pixels that no block visits keep the zero that the
		/// packed buffer starts with, so they stay black.
		/// </summary>
		public static unsafe Bitmap BayerGR8To24Rgb(IntPtr pData, int width, int height)
		{
			// 创建目标位图
			Bitmap destImage = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			// The destination stays locked through the whole demosaic, though only the row copies
			// at the end write to it.
			BitmapData bmpData = destImage.LockBits(new Rectangle(0, 0, destImage.Width, destImage.Height),
			ImageLockMode.ReadWrite, destImage.PixelFormat);
			// bayer_bilinear writes rows of width*3 bytes, so the blocks go to a packed buffer and
			// each row is then copied to its place in the padded bitmap.
			byte[] packed = new byte[width * height * 3];
			// The packed array is pinned so its address stays fixed while bayer_bilinear writes
			// through the raw pointer. It is freed before Marshal.Copy, which reads the managed
			// array directly.
			GCHandle handle = GCHandle.Alloc(packed, GCHandleType.Pinned);
			// Blocks start at odd x and y and continue while x+2 and y+2 stay inside. For width 8,
			// x takes 1, 3 and 5, covering columns 1 to 6.
			for (int x = 1; x < width - 2; x += 2)
			{
				for (int y = 1; y < height - 2; y += 2)
				{
					bayer_bilinear(pData, handle.AddrOfPinnedObject(), width, x, y);
				}
			}
			handle.Free();
			// For width 641 each copy moves 1923 bytes while Stride is 1924, so the padding byte
			// at the end of each row is left untouched.
			for (int row = 0; row < height; row++)
			{
				Marshal.Copy(packed, row * width * 3, bmpData.Scan0 + row * bmpData.Stride, width * 3);
			}
			destImage.UnlockBits(bmpData);
			return destImage;
		}

		/// <summary>
		/// Copies a tightly packed buffer of 3 bytes per pixel (width*3 bytes per row) into a new
		/// 24-bit bitmap, swapping the first and third byte of each pixel. GDI+ keeps 24-bit pixels
		/// in memory as blue, green, red, so a source stored red first ends up in that order.
		/// </summary>
		public static unsafe Bitmap Rgb8packedTo24Rgb(IntPtr pData, int width, int height)
		{
			byte[] destPixels = new byte[width * height * 3];//换算swap后图像
			byte* pSrc = (byte*)pData.ToPointer();
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					// Bytes 0 and 2 trade places while byte 1 stays, so a pixel stored as 10, 20,
					// 30 becomes 30, 20, 10.
					destPixels[y * width * 3 + x * 3] = pSrc[y * width * 3 + x * 3 + 2];
					destPixels[y * width * 3 + x * 3 + 1] = pSrc[y * width * 3 + x * 3 + 1];
					destPixels[y * width * 3 + x * 3 + 2] = pSrc[y * width * 3 + x * 3];
				}
			}
			Bitmap destImage = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			BitmapData bitmapData = destImage.LockBits(new Rectangle(0, 0, destImage.Width, destImage.Height), ImageLockMode.ReadWrite, destImage.PixelFormat);
			IntPtr intPtr = bitmapData.Scan0;
			// GDI+ pads each row to a multiple of 4 bytes, so each row of width*3 bytes is copied to
			// its own start, Stride bytes after the last.
			for (int y = 0; y < height; y++)
			{
				Marshal.Copy(destPixels, y * width * 3, intPtr + y * bitmapData.Stride, width * 3);
			}
			destImage.UnlockBits(bitmapData);
			return destImage;
		}

		/// <summary>
		/// Managed-array form of the same swap, logging at the start and the end. pData must hold
		/// at least width*height*3 bytes, or the indexing throws IndexOutOfRangeException.
		/// </summary>
		public static Bitmap Rgb8packedTo24Rgb(byte[] pData, int width, int height)
		{
			Log.Write("RGB = >BGR beginning...");
			byte[] destPixels = new byte[width * height * 3];//换算swap后图像
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					destPixels[y * width * 3 + x * 3] = pData[y * width * 3 + x * 3 + 2];
					destPixels[y * width * 3 + x * 3 + 1] = pData[y * width * 3 + x * 3 + 1];
					destPixels[y * width * 3 + x * 3 + 2] = pData[y * width * 3 + x * 3];
				}
			}
			Bitmap destImage = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			BitmapData bitmapData = destImage.LockBits(new Rectangle(0, 0, destImage.Width, destImage.Height), ImageLockMode.ReadWrite, destImage.PixelFormat);
			IntPtr intPtr = bitmapData.Scan0;
			// Row by row, as in the pointer overload, since each bitmap row starts Stride bytes
			// after the last.
			for (int y = 0; y < height; y++)
			{
				Marshal.Copy(destPixels, y * width * 3, intPtr + y * bitmapData.Stride, width * 3);
			}
			destImage.UnlockBits(bitmapData);
			Log.Write("RGB = >BGR ending...");
			return destImage;
		}
	}
}
