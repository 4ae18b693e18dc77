// Stand-in for the native cvint.dll, written from XBitmap's calls (src/XBitmap.cs); it is not the
// original library. Each routine hands its image work on to OpenCV. Built as libcvint.so, which
// Mono loads for DllImport("cvint.dll").
//
// Height comes before width. A source row is `step` bytes where a step is passed; every other
// buffer is laid out as GDI+ lays out a bitmap, with rows padded to a multiple of 4 bytes.
#include <opencv2/core.hpp>
#include <opencv2/imgcodecs.hpp>
#include <opencv2/imgproc.hpp>
#include <vector>

namespace
{
	// The length of a GDI+ row of w pixels of the given bytes each.
	size_t GdiStride(int w, int channel)
	{
		return ((size_t)w * channel + 3) & ~(size_t)3;
	}

	// Wraps a GDI+ laid out buffer, without copying it.
	cv::Mat GdiImage(void* data, int h, int w, int channel)
	{
		return cv::Mat(h, w, CV_8UC(channel), data, GdiStride(w, channel));
	}

	// Converts a source of the given type, read with its step, into a GDI+ laid out output.
	void Convert(void* input, void* output, int h, int w, int step, int inputType, int outputChannel, int code)
	{
		cv::Mat source(h, w, inputType, input, (size_t)step);
		cv::Mat target = GdiImage(output, h, w, outputChannel);
		cv::cvtColor(source, target, code);
	}

	// Demosaics with the OpenCV code that mode picks: 0 bilinear, 1 VNG, 2 edge-aware.
	void Bayer(void* input, void* output, int h, int w, int step, int mode, int bilinear, int vng, int edgeAware)
	{
		Convert(input, output, h, w, step, CV_8UC1, 3, mode == 1 ? vng : mode == 2 ? edgeAware : bilinear);
	}
}

// OpenCV names its Bayer codes from the second row, so cvint's rg (row 0: R G) is OpenCV's BG.
#define BAYER(name, code, order) \
	extern "C" void name(void* input, void* output, int h, int w, int step, int mode) \
	{ \
		Bayer(input, output, h, w, step, mode, cv::COLOR_Bayer##code##2##order, cv::COLOR_Bayer##code##2##order##_VNG, cv::COLOR_Bayer##code##2##order##_EA); \
	}

BAYER(zcv_bayerrg2bgr, BG, BGR)
BAYER(zcv_bayerbg2bgr, RG, BGR)
BAYER(zcv_bayergr2bgr, GB, BGR)
BAYER(zcv_bayergb2bgr, GR, BGR)
BAYER(zcv_bayerrg2rgb, BG, RGB)
BAYER(zcv_bayerbg2rgb, RG, RGB)
BAYER(zcv_bayergr2rgb, GB, RGB)
BAYER(zcv_bayergb2rgb, GR, RGB)

extern "C"
{
	int SavePicture(const char* fileName, void* input, int h, int w, int quality, int step, int channel)
	{
		try
		{
			cv::Mat image(h, w, CV_8UC(channel), input, (size_t)step);
			return cv::imwrite(fileName, image, std::vector<int>{cv::IMWRITE_JPEG_QUALITY, quality}) ? 0 : -1;
		}
		catch (...)
		{
			return -2;
		}
	}

	void zcv_gray2bgr(void* input, void* output, int h, int w, int step)
	{
		Convert(input, output, h, w, step, CV_8UC1, 3, cv::COLOR_GRAY2BGR);
	}

	void zcv_gray2rgb(void* input, void* output, int h, int w, int step)
	{
		Convert(input, output, h, w, step, CV_8UC1, 3, cv::COLOR_GRAY2RGB);
	}

	void zcv_rgb2gray(void* input, void* output, int h, int w, int step)
	{
		Convert(input, output, h, w, step, CV_8UC3, 1, cv::COLOR_RGB2GRAY);
	}

	void zcv_bgr2gray(void* input, void* output, int h, int w, int step)
	{
		Convert(input, output, h, w, step, CV_8UC3, 1, cv::COLOR_BGR2GRAY);
	}

	void zcv_rgb2bgr(void* input, void* output, int h, int w, int step)
	{
		Convert(input, output, h, w, step, CV_8UC3, 3, cv::COLOR_RGB2BGR);
	}

	void zcv_bgr2rgb(void* input, void* output, int h, int w, int step)
	{
		Convert(input, output, h, w, step, CV_8UC3, 3, cv::COLOR_BGR2RGB);
	}

	// argb is GDI+'s 32bpp layout: B, G, R, A in memory.
	void zcv_argb2bgr(void* input, void* output, int h, int w, int step)
	{
		Convert(input, output, h, w, step, CV_8UC4, 3, cv::COLOR_BGRA2BGR);
	}

	void zcv_argb2rgb(void* input, void* output, int h, int w, int step)
	{
		Convert(input, output, h, w, step, CV_8UC4, 3, cv::COLOR_BGRA2RGB);
	}

	// Packed YUV 4:2:2 in the order Y0 U Y1 V.
	void zcv_yuv4222bgr(void* input, void* output, int h, int w, int step)
	{
		Convert(input, output, h, w, step, CV_8UC2, 3, cv::COLOR_YUV2BGR_YUY2);
	}

	// Where the mask's byte is not 0, the background pixel's three bytes take that value.
	void zcv_overlap_mask(void* back, void* front, int h, int w, int step)
	{
		cv::Mat background(h, w, CV_8UC3, back, (size_t)step);
		cv::Mat mask = GdiImage(front, h, w, 1);
		cv::Mat gray;
		cv::cvtColor(mask, gray, cv::COLOR_GRAY2BGR);
		gray.copyTo(background, mask);
	}

	void zcv_resize(void* input, void* output, int h, int w, int dsth, int dstw, int channel)
	{
		cv::Mat target = GdiImage(output, dsth, dstw, channel);
		cv::resize(GdiImage(input, h, w, channel), target, target.size(), 0, 0, cv::INTER_LINEAR);
	}

	// Scales by one factor to fit inside dstw x dsth, centred; the rest is set to padding.
	void zcv_resize_with_padding(void* input, void* output, int h, int w, int dsth, int dstw, int channel, int padding)
	{
		cv::Mat target = GdiImage(output, dsth, dstw, channel);
		target.setTo(cv::Scalar::all(padding));
		double scale = std::min((double)dstw / w, (double)dsth / h);
		int fitw = std::max(1, std::min(dstw, cvRound(w * scale)));
		int fith = std::max(1, std::min(dsth, cvRound(h * scale)));
		cv::Mat inner = target(cv::Rect((dstw - fitw) / 2, (dsth - fith) / 2, fitw, fith));
		cv::resize(GdiImage(input, h, w, channel), inner, inner.size(), 0, 0, cv::INTER_LINEAR);
	}

	void zcv_clip(void* input, void* output, int h, int w, int dstx, int dsty, int dsth, int dstw, int channel)
	{
		cv::Mat target = GdiImage(output, dsth, dstw, channel);
		GdiImage(input, h, w, channel)(cv::Rect(dstx, dsty, dstw, dsth)).copyTo(target);
	}
}
