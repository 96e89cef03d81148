/*
 * Receipt and document numbers returned for a sell receipt.
 */
namespace BrivaBex.Console;

public record CreateSellResult(uint ReceiptNumber, uint DocumentNumber);
