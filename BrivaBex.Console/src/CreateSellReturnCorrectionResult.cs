/*
 * Receipt and document numbers returned for a sell-return correction.
 */
namespace BrivaBex.Console;

public record CreateSellReturnCorrectionResult(uint ReceiptNumber, uint DocumentNumber);
