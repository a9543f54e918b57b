/*
 * Declares an immutable positional record of six double measurements, whose instances compare by
 * value.
 */
namespace PrireTra.Desktop.Services;

public sealed record AudioTelemetry(double VoiceLevel, double MicrophoneDb, double RoundTripMs, double PacketLossPercent, double DownloadKbps, double UploadKbps);
