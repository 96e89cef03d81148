/*
 * Receipt and document numbers returned for a sell correction.
 */
namespace BrivaBex.Console;

public record CreateSellCorrectionResult(uint ReceiptNumber, uint DocumentNumber);
