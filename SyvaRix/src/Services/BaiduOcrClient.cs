/*
 * Records carry OCR data: a client status snapshot with batch progress counters and failure
 * messages, one recognized text block with its position, size and confidence, and a recognition
 * outcome with blocks or an error.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

internal sealed record BaiduOcrClientState(
	bool Configured,
	bool Busy,
	string Status,
	string LastError,
	int LastImageCount,
	int LastTextBlockCount,
	string Scope,
	int TotalImages,
	int ProcessedImages,
	int SuccessImages,
	int FailedImages,
	int CurrentSlideIndex,
	bool CancelRequested,
	IReadOnlyList<string> Failures);

internal sealed record BaiduOcrTextBlock(string Text, double Left, double Top, double Width, double Height, double Confidence);

internal sealed record BaiduOcrRecognitionResult(
	bool Success,
	IReadOnlyList<BaiduOcrTextBlock> Blocks,
	string Error,
	string LogId,
	bool Retryable,
	bool Cancelled);
