/*
 * Declares an attempt to enrich a capture event entry with OCR.
 */
using System.Threading.Tasks;
using ValbeRia.States;

namespace ValbeRia.Services;

public interface IOcrEnrichmentService
{
    Task<CaptureEventEntry> TryEnrichWithOcrAsync(CaptureEventEntry entry);
}
