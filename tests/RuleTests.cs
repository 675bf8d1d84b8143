/*
 * Checks single StackMachine rules one at a time by building short programs with the fluent
 * Bytecode builder and running them. Most tests go through the Run helper, which appends a Return,
 * so each lambda only has to leave its result on the stack. Tests that need labels after the
 * Return or several runs of one program build Bytecode directly.
 */
using System;
using System.Reflection;
using Xunit;
using static StackMachine;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Resolves to the declaration on object, so a non-virtual call runs object's version and a
    /// virtual one reaches the string override.
    /// </summary>
    private static readonly MethodInfo ObjectToString = typeof(object).GetMethod(nameof(ToString));

    /// <summary>
    /// Each call builds a fresh Bytecode, so labels and slots from one test never leak into
    /// another.
    /// </summary>
    private static object Run(Func<Bytecode, Bytecode> body, params object[] arguments) => body(new Bytecode()).Return().Run(arguments);

    [Fact]
    public void BinaryOperandsArePromotedDoubleOverSingleOverInt64OverInt32()
    {
        // Int32 with Int64 gives a long 3L; each assert also checks the boxed result type.
        Assert.Equal(3L, Run(code => code.Int32(1).Int64(2).Op(OpAdd)));
        Assert.Equal(1.5f, Run(code => code.Int64(1).Single(0.5f).Op(OpAdd)));
        Assert.Equal(1.5, Run(code => code.Single(1f).Double(0.5).Op(OpAdd)));
        // A boxed object has no numeric rank, so the addition is expected to throw rather than
        // convert.
        Assert.Throws<InvalidOperationException>(() => Run(code => code.Int32(1).Token(typeof(object)).Op(OpBox).Int32(1).Op(OpAdd)));
    }

    [Fact]
    public void UnsignedFormsReadTheBitsAsUnsigned()
    {
        // -1 read as unsigned is 4294967295; halved it gives 2147483647, int.MaxValue, while the
        // remainder is 1 unsigned and -1 signed.
        Assert.Equal(int.MaxValue, Run(code => code.Int32(-1).Int32(2).Op(OpDivUnsigned)));
        Assert.Equal(1, Run(code => code.Int32(-1).Int32(2).Op(OpRemUnsigned)));
        Assert.Equal(-1, Run(code => code.Int32(-1).Int32(2).Op(OpRem)));
        // The same operands give 1 unsigned and -1 signed, since -1 sorts above 1 only when read
        // as unsigned.
        Assert.Equal(1, Run(code => code.Int32(-1).Int32(1).Int32(0).Op(OpCompareUnsigned)));
        Assert.Equal(-1, Run(code => code.Int32(-1).Int32(1).Int32(0).Op(OpCompare)));
        // The unsigned form zero-extends -1 to 4294967295L; the signed form sign-extends it to
        // -1L.
        Assert.Equal(4294967295L, Run(code => code.Int32(-1).Token(typeof(long)).Op(OpConvertCheckedUnsigned)));
        Assert.Equal(-1L, Run(code => code.Int32(-1).Token(typeof(long)).Op(OpConvertChecked)));
    }

    [Fact]
    public void CheckedFormsThrowOnOverflowOnly()
    {
        // int.MaxValue + 1 as unsigned is 2147483648 with no unsigned overflow, so it wraps to
        // int.MinValue; 1 - 2 unsigned would drop below zero and throws.
        Assert.Equal(int.MinValue, Run(code => code.Int32(int.MaxValue).Int32(1).Op(OpAddCheckedUnsigned)));
        Assert.Equal(-1, Run(code => code.Int32(1).Int32(2).Op(OpSub)));
        Assert.Throws<OverflowException>(() => Run(code => code.Int32(1).Int32(2).Op(OpSubCheckedUnsigned)));
        Assert.Throws<OverflowException>(() => Run(code => code.Int64(long.MaxValue).Int32(2).Op(OpMulChecked)));
        Assert.Throws<OverflowException>(() => Run(code => code.Int64(1L << 40).Token(typeof(int)).Op(OpConvertChecked)));
        Assert.Throws<OverflowException>(() => Run(code => code.Double(double.NaN).Op(OpCheckFinite)));
        // A checked conversion truncates 2.5f toward zero to 2L and throws only when the value
        // cannot fit.
        Assert.Equal(2L, Run(code => code.Single(2.5f).Token(typeof(long)).Op(OpConvertChecked)));
    }

    [Fact]
    public void FailedChecksLeaveInvoke()
    {
        Assert.Throws<DivideByZeroException>(() => Jobs.Arithmetic().Run(7, 0));
        Assert.Throws<InvalidCastException>(() => Jobs.CastBoxTypeCheck().Run(12));
        Assert.Throws<InvalidCastException>(() => Run(code => code.Int32(1).Token(typeof(long)).Op(OpUnbox)));
        // Unboxing succeeds only for the exact type: a boxed Int32 unboxes as int but not as long.
        Assert.Equal(1, Run(code => code.Int32(1).Token(typeof(int)).Op(OpUnbox)));
    }

    [Fact]
    public void FinallyHandlersRunInnermostFirstOnLeaveAndOnThrow()
    {
        // x = x * 10 + 1 in the inner finally, x = x * 10 + 2 in the outer one.
        Func<Bytecode, Bytecode> finallies = code => code
            .Label("innerFinally").Slot(OpLoadSlot, 0).Int32(10).Op(OpMul).Int32(1).Op(OpAdd).Slot(OpStoreSlot, 0).Op(OpEndFinally)
            .Label("outerFinally").Slot(OpLoadSlot, 0).Int32(10).Op(OpMul).Int32(2).Op(OpAdd).Slot(OpStoreSlot, 0).Op(OpEndFinally);
        Bytecode leave = new Bytecode()
            .Clause(ClauseFinally, "outer", "end", "outerFinally").Clause(ClauseFinally, "inner", "end", "innerFinally")
            .Token(typeof(int)).Op(OpDeclareLocal).Try("outer").Try("inner")
            .Int32("done").Int32("done").Op(OpLeave).Label("end");
        // With the local starting at 0, inner-then-outer gives 0 * 10 + 1 = 1, then 1 * 10 + 2 =
        // 12; the reverse order would give 21.
        Assert.Equal(12, finallies(leave).Label("done").Slot(OpLoadSlot, 0).Return().Run());
        Bytecode thrown = new Bytecode()
            .Clause(ClauseCatch, "catching", "end", "catch", typeof(Exception))
            .Clause(ClauseFinally, "outer", "end", "outerFinally").Clause(ClauseFinally, "inner", "end", "innerFinally")
            .Token(typeof(int)).Op(OpDeclareLocal).Try("catching").Try("outer").Try("inner")
            .Int32(1).Int32(0).Op(OpDiv).Label("end");
        // The division by zero runs both finallies, innermost first, before the outer catch, which
        // pops the exception and returns the slot.
        Assert.Equal(12, finallies(thrown).Label("catch").Op(OpPop).Slot(OpLoadSlot, 0).Return().Run());
    }

    [Fact]
    public void BlocksWithOneStartAreSearchedInnermostFirst()
    {
        Bytecode code = new Bytecode()
            .Clause(ClauseCatch, "try", "innerEnd", "inner", typeof(Exception))
            .Clause(ClauseCatch, "try", "outerEnd", "outer", typeof(Exception))
            .Try("try").Int32(1).Int32(0).Op(OpDiv).Label("innerEnd").Op(OpPop).Label("outerEnd")
            .Label("inner").Op(OpPop).Int32(1).Return()
            .Label("outer").Op(OpPop).Int32(2).Return();
        // Both clauses start at "try"; the one with the nearer end, "innerEnd", is taken as
        // innermost and returns 1.
        Assert.Equal(1, code.Run());
    }

    [Fact]
    public void AFilterResultOfZeroPassesTheExceptionToTheNextClause()
    {
        Func<Bytecode> code = () => new Bytecode()
            .Clause(ClauseFilter, "try", "end", "filtered", "filter")
            .Clause(ClauseCatch, "try", "end", "caught", typeof(Exception))
            .Op(OpLoadArguments).Try("try").Int32(1).Int32(0).Op(OpDiv).Label("end")
            .Label("filter").Op(OpPop).Slot(OpLoadSlot, 0).Op(OpEndFilter)
            .Label("filtered").Op(OpPop).Int32(1).Return()
            .Label("caught").Op(OpPop).Int32(2).Return();
        // The filter's verdict is argument 0: 5 selects the filtered handler, 0 passes the
        // exception on to the catch clause, which returns 2.
        Assert.Equal(1, code().Run(5));
        Assert.Equal(2, code().Run(0));
    }

    [Fact]
    public void CallsDispatchVirtuallyOnlyWhenAsked()
    {
        // A plain call runs object.ToString and yields the type name; the virtual form reaches
        // string's override and returns the text itself.
        Assert.Equal("System.String", Run(code => code.Op(OpLoadArguments).Slot(OpLoadSlot, 0).Token(ObjectToString).Op(OpCall), "text"));
        Assert.Equal("text", Run(code => code.Op(OpLoadArguments).Slot(OpLoadSlot, 0).Token(ObjectToString).Op(OpCallVirtual), "text"));
        Assert.Equal("text", Run(code => code.Op(OpLoadArguments).Slot(OpLoadSlot, 0).Slot(OpLoadSlot, 0)
            .Token(ObjectToString).Op(OpLoadVirtualFunction).Op(OpCallMethod), "text"));
        // A virtual call on a null receiver throws rather than calling the method.
        Assert.Throws<NullReferenceException>(() => Run(code => code.Op(OpLoadArguments).Slot(OpLoadSlot, 0).Token(ObjectToString).Op(OpCallVirtual), new object[] { null }));
        // An empty int? answers GetValueOrDefault(7) with 7.
        Assert.Equal(7, Run(code => code.Op(OpLoadArguments).Slot(OpLoadSlot, 0).Int32(7).Slot(OpLoadSlot, 1).Op(OpCallMethod),
            null, typeof(int?).GetMethod(nameof(Nullable<int>.GetValueOrDefault), new[] { typeof(int) })));
    }

    [Fact]
    public void ARoutineGetsItsArgumentsInOrderOnAMachineOfItsOwn()
    {
        // 10 is pushed before 3 and the routine computes slot 0 minus slot 1, so 7 proves the
        // order kept; reversed it would give -7.
        Bytecode code = new Bytecode().Int32(10).Int32(3).Int32("routine").Op(OpCallRoutine).Return()
            .Routine("routine", typeof(int), typeof(int), typeof(int))
            .Op(OpLoadArguments).Slot(OpLoadSlot, 0).Slot(OpLoadSlot, 1).Op(OpSub).Return();
        Assert.Equal(7, code.Run());
    }

    [Fact]
    public void AStoreThroughASlotAddressKeepsTheSlotType()
    {
        // Storing an Int32 5 through the address of a long slot reads back as 5L, so the slot
        // keeps its declared type.
        Assert.Equal(5L, Run(code => code.Token(typeof(long)).Op(OpDeclareLocal)
            .Slot(OpLoadSlotAddress, 0).Int32(5).Op(OpStoreIndirect).Slot(OpLoadSlot, 0)));
        // OpInitObject through the slot address resets the stored 5L to 0L.
        Assert.Equal(0L, Run(code => code.Token(typeof(long)).Op(OpDeclareLocal).Int64(5).Slot(OpStoreSlot, 0)
            .Slot(OpLoadSlotAddress, 0).Token(typeof(long)).Op(OpInitObject).Slot(OpLoadSlot, 0)));
    }

    [Fact]
    public void TokensResolveToHandlesAndMemoryReadsAreRelativeToTheCode()
    {
        Assert.Equal(typeof(Counter).TypeHandle, Run(code => code.Token(typeof(Counter)).Op(OpLoadToken)));
        Assert.Equal(ObjectToString.MethodHandle, Run(code => code.Token(ObjectToString).Op(OpLoadToken)));
        // Int32("data") pushes the label's offset; the four bytes there, read little-endian, give
        // 42.
        Assert.Equal(42, new Bytecode().Int32("data").Op(OpLoadInt32FromMemory).Return().Label("data").Op(42, 0, 0, 0).Run());
    }
}
