/*
 * Receipt and document numbers returned for a sell return.
 */
namespace BrivaBex.Console;

public record CreateSellReturnResult(uint ReceiptNumber, uint DocumentNumber);
