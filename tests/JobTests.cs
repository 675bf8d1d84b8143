/*
 * Runs each example job from Jobs with fixed arguments and compares the result with exact values,
 * so a boxed int, long, float or double only matches a value of the same type. The last test
 * drives a StackMachine directly on hand-written bytes placed in unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>One test a job: the example's programs, run through StackMachine.</summary>
public class JobTests
{
    [Fact]
    public void Arithmetic()
    {
        // The results come back as one object array in the job's own order; the single double, 7 /
        // 3.0, is where the job's division must produce a floating result while the others stay
        // Int32.
        Assert.Equal(new object[] { 10, 4, 21, 2, 1, 3, 7, 4, 56, -1, 536870911, -8, 1, 7 / 3.0, 10 }, Jobs.Arithmetic().Run(7, 3));
    }

    [Fact]
    public void ArgumentsLocalsAndConstants()
    {
        // 42L and 1.5f must keep their own widths: an Int32 or double in their place fails the
        // comparison.
        Assert.Equal(new object[] { 42L, 2.5, 1.5f, "constant", 4 }, Jobs.ArgumentsLocalsConstants().Run(2, 5.0));
    }

    [Fact]
    public void Arrays()
    {
        Assert.Equal(new[] { 10, 20, 3 }, Jobs.Arrays().Run(3));
    }

    [Fact]
    public void FieldMethodAndConstructor()
    {
        Assert.Equal(16, Jobs.Objects().Run(1));
    }

    [Fact]
    public void BranchAndException()
    {
        Assert.Equal(4, Jobs.BranchAndException().Run(4));
        Assert.Equal(0, Jobs.BranchAndException().Run(0));
        // A negative argument does not escape as an exception; the job catches it and hands back a
        // marker and the exception object.
        object[] caught = (object[])Jobs.BranchAndException().Run(-4);
        Assert.Equal(1, caught[0]);
        Assert.Equal("x is negative", Assert.IsType<ArgumentException>(caught[1]).Message);
    }

    [Fact]
    public void CastBoxAndTypeCheck()
    {
        Assert.Equal(new object[] { "text", 42L, "text" }, Jobs.CastBoxTypeCheck().Run("text"));
    }

    [Fact]
    public void NativeMemory()
    {
        // The second element is the bit pattern of 1.5 read back as Int64, so the same memory must
        // be read both as double and as long.
        Assert.Equal(new object[] { 1.5, BitConverter.DoubleToInt64Bits(1.5) }, Jobs.NativeMemory().Run(1.5));
        // One machine run twice frees each block once: { allocate 16 bytes; return the pointer; }
        byte[] code = { 0, StackMachine.OpPushInt32, 16, 0, 0, 0, StackMachine.OpAllocate, StackMachine.OpPushInt32, 0, 0, 0, 0, StackMachine.OpJump };
        IntPtr address = Marshal.AllocHGlobal(code.Length);
        Marshal.Copy(code, 0, address, code.Length);
        // The machine is given the address of the copied bytes, so the block must stay allocated
        // until both runs finish, which is why it is freed only afterwards.
        StackMachine machine = new StackMachine(typeof(Bytecode).Module, address.ToInt64());
        machine.Invoke(new object[0], 1);
        machine.Invoke(new object[0], 1);
        Marshal.FreeHGlobal(address);
    }
}
