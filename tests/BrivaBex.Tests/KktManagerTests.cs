/*
 * Tests KktManager over a real KKT object and the Fptr driver class, so the assertions check the
 * driver's counters, drawer and printed lines. xUnit builds a new instance of the class for each
 * test, so every test starts with its own KKT and manager. Test parallelization is off for the
 * whole assembly; the tests that swap Console.Out depend on that, because the console is shared by
 * all tests. Sell builds the standard sale request, which ProgramTests also posts to the server.
 */
using BrivaBex.Console;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivaBex.Tests;

// Jobs 3-12: KktManager over KKT over the driver stand-in, as Program joins them
public class KktManagerTests
{
    private const string user = "Ivanov";
    private readonly KKT kkt = new();
    private readonly KktManager manager;

    public KktManagerTests() => manager = new KktManager(kkt);

    /// <summary>
    /// Cash 100 plus bank 60 pays more than the items cost, so the sale gives change. The buyer
    /// email makes the driver add an electronic receipt note.
    /// </summary>
    internal static CreateSellRequest Sell() => new()
    {
        BuyerEmail = "buyer@example.com",
        CashSum = 100,
        BankSum = 60,
        Products =
        [
            new ProductModel { Name = "Milk", Price = 45.5m, Quantity = 2, Discount = 1, TaxType = TaxType.Vat20 },
            new ProductModel { Name = "Cheese", Price = 120, Quantity = 0.5m, TaxType = TaxType.Vat10, UnitId = Unit.Kilogram }
        ]
    };

    [Fact]
    public void GetName()
    {
        var (error, name) = manager.GetName();
        Assert.Null(error);
        Assert.False(string.IsNullOrWhiteSpace(name));
    }

    /// <summary>
    /// Opening while a shift is open closes it first: the first call prints document 1, and the
    /// second prints the close (2) and the new opening (3), hence +2.
    /// </summary>
    [Fact]
    public void OpenShift_ClosesAnOpenShiftAndOpensTheNext()
    {
        var first = manager.OpenShift(user);
        Assert.Null(first.Error);
        Assert.Equal(new { State = ShiftState.Shift_Opened, Number = 1u }, new { first.Shift!.State, first.Shift.Number });

        var second = manager.OpenShift(user);
        Assert.Null(second.Error);
        Assert.Equal(new { State = ShiftState.Shift_Opened, Number = 2u }, new { second.Shift!.State, second.Shift.Number });
        Assert.Equal(first.Document!.DocumentNumber + 2, second.Document!.DocumentNumber);
    }

    /// <summary>
    /// Document 1 is the opening and 2 the closing; closing a shift that is already closed is not
    /// an error, prints nothing, and leaves Document null.
    /// </summary>
    [Fact]
    public void CloseShift_ClosesAndReportsAClosedShift()
    {
        manager.OpenShift(user);
        var closed = manager.CloseShift(user);
        Assert.Null(closed.Error);
        Assert.Equal(ShiftState.Shift_Closed, closed.Shift!.State);
        Assert.Equal(2u, closed.Document!.DocumentNumber);

        var again = manager.CloseShift(user);
        Assert.Null(again.Error);
        Assert.Equal(ShiftState.Shift_Closed, again.Shift!.State);
        Assert.Null(again.Document);
    }

    [Fact]
    public void XReport()
    {
        manager.OpenShift(user);
        Assert.Null(manager.XReport(user).Error);
    }

    /// <summary>
    /// 500 in and 200 out leave 300. A zero or negative sum is refused with KktManager's own
    /// message, and taking out 300.01 is refused because it would take the drawer below zero, so
    /// the drawer stays at 300.
    /// </summary>
    [Fact]
    public void CashIncomeAndOutcome_MoveTheDrawer()
    {
        Assert.Null(manager.CashIncome(user, 500).Error);
        Assert.Null(manager.CashOutcome(user, 200).Error);
        Assert.Equal(300, kkt.CashSum().Sum);

        Assert.Equal("Sum should be positive", manager.CashIncome(user, 0).Error!.Message);
        Assert.Equal("Sum should be positive", manager.CashOutcome(user, -1).Error!.Message);
        Assert.NotNull(manager.CashOutcome(user, 300.01).Error);
        Assert.Equal(300, kkt.CashSum().Sum);
    }

    [Fact]
    public void CreateSell()
    {
        manager.OpenShift(user);
        // Console.Out is swapped only around CreateSell, to capture the line that the driver
        // prints for the receipt.
        var (stdout, printed) = (System.Console.Out, new StringWriter());
        System.Console.SetOut(printed);
        var sold = manager.CreateSell(user, Sell());
        System.Console.SetOut(stdout);
        Assert.Null(sold.Error);
        // Cheese has UnitId Kilogram, which reaches the driver as tag 2108 with value 11, hence
        // "unit 11"; Milk's 45.5 x 2 - 1 gives 90.00.
        Assert.Contains("= 90.00 VAT 20%; Cheese 120.00 x 0.5 unit 11 = 60.00 VAT 10%;", printed.ToString());
        // Receipt 1 of the shift, and document 2 after the shift opening.
        Assert.Equal((1u, 2u), (sold.Document!.ReceiptNumber, sold.Document.DocumentNumber));
        Assert.Equal(90, kkt.CashSum().Sum); // 45.5 * 2 - 1 + 120 * 0.5 = 150: cash 100 + bank 60, change 10

        // Each spoil changes one field of a valid request, and every one is refused with the same
        // message.
        foreach (var spoil in new Action<CreateSellRequest>[]
        {
            r => r.Products = [], r => r.Products[0].Price = 0, r => r.Products[1].Quantity = 0,
            r => r.Products[0].Discount = -1, r => r.CashSum = -1
        })
        {
            var request = Sell();
            spoil(request);
            Assert.Equal("Invalid request data", manager.CreateSell(user, request).Error!.Message);
        }

        // Cash 100 plus bank 40 gives 140, short of the 150 total, so the sale is refused with no
        // document and the drawer stays at 90.
        var underpaid = Sell();
        underpaid.BankSum = 40;
        var refused = manager.CreateSell(user, underpaid);
        Assert.NotNull(refused.Error);
        Assert.Null(refused.Document);

        // Numbers go on from receipt 1 and document 2 as if the refused sales never happened, and
        // the drawer gains another 90.
        var next = manager.CreateSell(user, Sell());
        Assert.Null(next.Error);
        Assert.Equal((2u, 3u), (next.Document!.ReceiptNumber, next.Document.DocumentNumber));
        Assert.Equal(180, kkt.CashSum().Sum);
    }

    [Fact]
    public void CreateSellReturn_TakesTheCashOut()
    {
        // A return pays out of the drawer, so 100 is put in first; without it the drawer would go
        // below zero. 100 - 60 leaves 40.
        manager.OpenShift(user);
        manager.CashIncome(user, 100);
        var returned = manager.CreateSellReturn(user, new CreateSellReturnRequest
        {
            CashSum = 60,
            Products = [new ProductReturnModel { Name = "Cheese", Price = 120, Quantity = 0.5m, UnitId = Unit.Kilogram }]
        });
        Assert.Null(returned.Error);
        Assert.Equal(1u, returned.Document!.ReceiptNumber);
        Assert.Equal(40, kkt.CashSum().Sum);
    }

    [Fact]
    public void CreateSellCorrections()
    {
        manager.OpenShift(user);
        // A correction with no products: only the cash part, 10, goes into the drawer, and the
        // bank 5 does not.
        var correction = manager.CreateSellCorrection(user, new CreateSellCorrectionRequest { CashSum = 10, BankSum = 5 });
        Assert.Null(correction.Error);
        Assert.Equal((1u, 2u), (correction.Document!.ReceiptNumber, correction.Document.DocumentNumber));
        Assert.Equal(10, kkt.CashSum().Sum);

        // The return correction takes 10 back out, leaving 0; receipt and document numbers keep
        // counting across both kinds.
        var returnCorrection = manager.CreateSellReturnCorrection(user, new CreateSellReturnCorrectionRequest { CashSum = 10 });
        Assert.Null(returnCorrection.Error);
        Assert.Equal((2u, 3u), (returnCorrection.Document!.ReceiptNumber, returnCorrection.Document.DocumentNumber));
        Assert.Equal(0, kkt.CashSum().Sum);
    }
}
