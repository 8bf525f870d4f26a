/*
 * Checks the pure rules behind the register jobs without touching a register. LibFptrErrors maps
 * driver codes to a kind and a message. KktBlockReasons.Analyze and IsBlocked turn a KktSnapshot
 * into warnings and blocks, and KktHealthRules.Evaluate gives one level. The AtolFptr10Service
 * device gate is checked for reentry and disposal. Date rules get a fixed now, so results do not
 * depend on the clock.
 */
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Utils;
using Xunit;

namespace EvvoDex.Tests;

/// <summary>The rules the register jobs rest on: error classes, block reasons, health rules, the device gate.</summary>
public class RegisterRulesTests
{
    [Fact]
    public void Driver_errors_are_classified_by_what_can_be_done_about_them()
    {
        Assert.Equal(KktErrorKind.None, LibFptrErrors.Classify(0));
        Assert.Equal(KktErrorKind.Connection, LibFptrErrors.Classify(2));
        Assert.Equal(KktErrorKind.Transient, LibFptrErrors.Classify(3));
        Assert.Equal(KktErrorKind.NeedsAttention, LibFptrErrors.Classify(68));
        // 999 is not one of the codes listed above it, and it comes out as Fatal.
        Assert.Equal(KktErrorKind.Fatal, LibFptrErrors.Classify(999));
        Assert.Equal("", LibFptrErrors.Format(0));
        // Code 2 is zero-padded to three digits ahead of its text, while code 0 formats to an
        // empty string.
        Assert.Equal("Ошибка ККМ 002: Нет связи", LibFptrErrors.Format(2));
    }

    /// <summary>
    /// Only IsConnected is set; every other field keeps its default, so each test adds just the
    /// state it checks.
    /// </summary>
    private static KktSnapshot Connected() => new() { IsConnected = true };

    [Fact]
    public void Block_reasons_need_a_connected_register()
    {
        var s = new KktSnapshot { IsConnected = false, FnCriticalError = true };
        // Even a critical FN error yields no reasons while the register is disconnected.
        Assert.Empty(KktBlockReasons.Analyze(s));
    }

    [Fact]
    public void An_expired_fn_blocks_and_hides_the_replacement_warning()
    {
        var now = new DateTime(2026, 12, 13, 12, 0, 0);
        var s = Connected();
        s.FnValidTo = now.AddDays(-1);
        s.FnNeedReplacement = true;
        var reasons = KktBlockReasons.Analyze(s, now: now);
        // The expiry is the only reason: the replacement flag's warning is not listed beside it.
        var only = Assert.Single(reasons);
        Assert.Equal(BlockSeverity.Blocking, only.Severity);
        Assert.StartsWith("Истёк срок действия ФН", only.Text);
        Assert.True(KktBlockReasons.IsBlocked(s, reasons));

        // now.Date is midnight, twelve hours before now, yet the FN is not expired, so validity is
        // compared by day. Only the replacement warning is left, and IsBlocked is false with
        // warnings alone.
        s.FnValidTo = now.Date;   // valid on its last day
        var warn = Assert.Single(KktBlockReasons.Analyze(s, now: now));
        Assert.Equal(BlockSeverity.Warning, warn.Severity);
        Assert.False(KktBlockReasons.IsBlocked(s, [warn]));
    }

    [Fact]
    public void Unsent_ofd_documents_warn_early_then_block_at_thirty_days()
    {
        var now = new DateTime(2026, 12, 13, 12, 0, 0);
        BlockReason Only(TimeSpan age)
        {
            var s = Connected();
            s.OfdUnsentDocumentsCount = 4;
            s.OfdFirstUnsentDateTime = now - age;
            return Assert.Single(KktBlockReasons.Analyze(s, now: now));
        }
        // Documents 11 hours old give nothing, while 12 hours gives a warning on the next line.
        Assert.Empty(KktBlockReasons.Analyze(new KktSnapshot { IsConnected = true, OfdUnsentDocumentsCount = 4, OfdFirstUnsentDateTime = now.AddHours(-11) }, now: now));
        Assert.Equal(BlockSeverity.Warning, Only(TimeSpan.FromHours(12)).Severity);
        // At 29.9 days, 0.1 day short of the 30-day bound, the text still says one day left; the
        // remainder is not cut to zero.
        Assert.Contains("через 1 дн.", Only(TimeSpan.FromDays(29.9)).Text);
        Assert.Equal(BlockSeverity.Blocking, Only(TimeSpan.FromDays(30.2)).Severity);
    }

    [Fact]
    public void Health_rules_raise_the_level_at_the_fn_and_ofd_bounds()
    {
        var now = new DateTime(2026, 12, 13, 12, 0, 0);
        KktHealthLevel Level(Action<KktSnapshot> set)
        {
            var s = Connected();
            set(s);
            return KktHealthRules.Evaluate(s, now).Level;
        }
        // The bounds traced: 46 days left is Ok, 45 is Warning and 7 is Critical.
        Assert.Equal(KktHealthLevel.Ok, Level(s => s.FnDaysLeft = 46));
        Assert.Equal(KktHealthLevel.Warning, Level(s => s.FnDaysLeft = 45));
        Assert.Equal(KktHealthLevel.Critical, Level(s => s.FnDaysLeft = 7));
        // An explicit zero count outweighs the unsent flag. With the count at its default, the
        // flag alone raises Warning.
        Assert.Equal(KktHealthLevel.Ok, Level(s => { s.OfdHasUnsent = true; s.OfdUnsentDocumentsCount = 0; }));
        Assert.Equal(KktHealthLevel.Warning, Level(s => s.OfdHasUnsent = true));
        // Two unsent documents 20 hours old stay Ok, while the same two at 5 days old are
        // Critical.
        Assert.Equal(KktHealthLevel.Ok, Level(s => { s.OfdUnsentDocumentsCount = 2; s.OfdFirstUnsentDateTime = now.AddHours(-20); }));
        Assert.Equal(KktHealthLevel.Critical, Level(s => { s.OfdUnsentDocumentsCount = 2; s.OfdFirstUnsentDateTime = now.AddDays(-5); }));
        Assert.Equal(KktHealthLevel.Critical, Level(s => s.CanPrintOnBattery = false));
        Assert.Equal(KktHealthLevel.Warning, Level(s => s.ShiftOpenedAt = now.AddHours(-23)));
    }

    [Fact]
    public void The_device_gate_lets_its_holder_in_again_and_refuses_after_dispose()
    {
        var svc = new AtolFptr10Service();
        // The nested call on the same thread returns the inner 2; a gate that did not let its
        // holder back in would hang here.
        Assert.Equal(2, svc.WithDeviceLock(() => svc.WithDeviceLock(() => 2)));
        svc.Dispose();
        // After Dispose the gate throws ObjectDisposedException instead of running the action.
        Assert.Throws<ObjectDisposedException>(() => svc.WithDeviceLock(() => 0));
    }
}
