/*
 * Builds small bytecode programs for StackMachine through the fluent Bytecode builder and runs
 * each one with sample arguments, printing the result. Each job composes its program from opcodes,
 * slot loads and stores, pushed tokens and the Results and Element helpers, which declare a local
 * object[] and fill it one index at a time. Every job ends by pushing the value to return and
 * calling Return. Counter supplies a constructor, a field and a method that the Objects job
 * reaches by token. Main builds a new program for each Run, and Show turns the returned value,
 * array or thrown exception into one line.
 */
using System;
using System.Linq;
using static StackMachine;

/// <summary>
/// One bytecode program per job. Each starts with OpLoadArguments, so the arguments take the
/// first slots; locals follow.
/// </summary>
public static class Jobs
{
    /// <summary>(a, b) => new object[] { a + b, a - b, ..., checked(a + b) }.</summary>
    public static Bytecode Arithmetic()
    {
        // a and b emit loads of slots 0 and 1, the two arguments; both pushes a first, then b.
        Func<Bytecode, Bytecode> a = code => code.Slot(OpLoadSlot, 0), b = code => code.Slot(OpLoadSlot, 1);
        Func<Bytecode, Bytecode> both = code => b(a(code));
        // Results(2, 15) puts the 15-element result array in slot 2, after the argument slots.
        // Entries 9 and 10 negate a before b is pushed, so both right shifts act on a negative
        // value. Entry 12 gives OpCompare a third value, 0, as BranchAndException does. Entry 13
        // converts a to double before dividing.
        return new Bytecode().Op(OpLoadArguments).Results(2, 15)
            .Element(2, 0, typeof(int), code => both(code).Op(OpAdd))
            .Element(2, 1, typeof(int), code => both(code).Op(OpSub))
            .Element(2, 2, typeof(int), code => both(code).Op(OpMul))
            .Element(2, 3, typeof(int), code => both(code).Op(OpDiv))
            .Element(2, 4, typeof(int), code => both(code).Op(OpRem))
            .Element(2, 5, typeof(int), code => both(code).Op(OpAnd))
            .Element(2, 6, typeof(int), code => both(code).Op(OpOr))
            .Element(2, 7, typeof(int), code => both(code).Op(OpXor))
            .Element(2, 8, typeof(int), code => both(code).Op(OpShl))
            .Element(2, 9, typeof(int), code => b(a(code).Op(OpNeg)).Op(OpShr))
            .Element(2, 10, typeof(int), code => b(a(code).Op(OpNeg)).Op(OpShrUnsigned))
            .Element(2, 11, typeof(int), code => a(code).Op(OpNot))
            .Element(2, 12, typeof(int), code => both(code).Int32(0).Op(OpCompare))
            .Element(2, 13, typeof(double), code => b(a(code).Token(typeof(double)).Op(OpConvert)).Op(OpDiv))
            .Element(2, 14, typeof(int), code => both(code).Op(OpAddChecked))
            .Slot(OpLoadSlot, 2).Return();
    }

    /// <summary>(int x, double y) => new object[] { x + 40L, y * 0.5, 1.5f, "constant", x * 2 }.</summary>
    public static Bytecode ArgumentsLocalsConstants()
    {
        // With the arguments in slots 0 and 1, the long local becomes slot 2, the double local
        // slot 3 and the result array slot 4. Slot 0 is overwritten with x * 2 before the array is
        // filled, so element 4 reads the doubled value: 4 for the argument 2.
        return new Bytecode().Op(OpLoadArguments)
            .Token(typeof(long)).Op(OpDeclareLocal)
            .Slot(OpLoadSlot, 0).Int64(40).Op(OpAdd).Slot(OpStoreSlot, 2)
            .Token(typeof(double)).Op(OpDeclareLocal)
            .Slot(OpLoadSlot, 1).Double(0.5).Op(OpMul).Slot(OpStoreSlot, 3)
            .Slot(OpLoadSlot, 0).Int32(2).Op(OpMul).Slot(OpStoreSlot, 0)
            .Results(4, 5)
            .Element(4, 0, typeof(long), code => code.Slot(OpLoadSlot, 2))
            .Element(4, 1, typeof(double), code => code.Slot(OpLoadSlot, 3))
            .Element(4, 2, typeof(float), code => code.Single(1.5f))
            .Element(4, 3, typeof(string), code => code.StringToken(typeof(Jobs).GetMethod(nameof(Constant))).Op(OpPushString))
            .Element(4, 4, typeof(int), code => code.Slot(OpLoadSlot, 0))
            .Slot(OpLoadSlot, 4).Return();
    }

    /// <summary>
    /// Element 3 pushes the token that StringToken reads from this method's IL, so the literal is
    /// what the job returns.
    /// </summary>
    public static string Constant() => "constant";

    /// <summary>(int length) => { var array = new int[length]; array[0] = 10; array[1] = array[0] * 2; array[2] = array.Length; return array; }</summary>
    public static Bytecode Arrays()
    {
        // Slot 0 is the length and slot 1 the int[] local. Element 1 reads element 0 back and
        // doubles it, so the stores must run in this order. The run with length 2 reaches index 2,
        // past the end of the array.
        return new Bytecode().Op(OpLoadArguments)
            .Token(typeof(int[])).Op(OpDeclareLocal)
            .Slot(OpLoadSlot, 0).Token(typeof(int)).Op(OpNewArray).Slot(OpStoreSlot, 1)
            .Element(1, 0, typeof(int), code => code.Int32(10))
            .Element(1, 1, typeof(int), code => code.Slot(OpLoadSlot, 1).Int32(0).Token(typeof(int)).Op(OpLoadElement).Int32(2).Op(OpMul))
            .Element(1, 2, typeof(int), code => code.Slot(OpLoadSlot, 1).Op(OpArrayLength))
            .Slot(OpLoadSlot, 1).Return();
    }

    /// <summary>(int start) => { var counter = new Counter(start); counter.Count = counter.Count + 5; return counter.Add(10); }</summary>
    public static Bytecode Objects()
    {
        // Slot 1 holds the Counter built from the argument. Count's address is pushed twice: the
        // first stays as the target of OpStoreIndirect, and the second is read as int through
        // OpConvert and 5 is added. Return gives the result of the Add call: 1 + 5 + 10 = 16 for
        // the argument 1.
        return new Bytecode().Op(OpLoadArguments)
            .Token(typeof(Counter)).Op(OpDeclareLocal)
            .Slot(OpLoadSlot, 0).Token(typeof(Counter).GetConstructor(new[] { typeof(int) })).Op(OpNewObject).Slot(OpStoreSlot, 1)
            .Slot(OpLoadSlot, 1).Token(typeof(Counter).GetField(nameof(Counter.Count))).Op(OpFieldAddress)
            .Slot(OpLoadSlot, 1).Token(typeof(Counter).GetField(nameof(Counter.Count))).Op(OpFieldAddress)
            .Token(typeof(int)).Op(OpConvert).Int32(5).Op(OpAdd).Op(OpStoreIndirect)
            .Slot(OpLoadSlot, 1).Int32(10).Token(typeof(Counter).GetMethod(nameof(Counter.Add))).Op(OpCallVirtual)
            .Return();
    }

    /// <summary>
    /// (int x) => x &gt; 0 ? x : x == 0 ? 0 : an ArgumentException that an inner catch
    /// counts and rethrows and an outer catch returns as new object[] { count, exception }. The
    /// three-way branch jumps into a table of jumps at an offset computed from compare(x, 0).
    /// </summary>
    public static Bytecode BranchAndException()
    {
        // An Int32 with a label emits the opcode plus four bytes, and OpJump adds one more, so
        // each table entry takes 6 bytes.
        const int JumpSize = 6;
        // Both clauses are emitted before any try is entered; the Exception catch encloses the
        // ArgumentException catch. The compare result plus 1, times JumpSize, offsets into the
        // table: -1 gives 0 and reaches Jump("negative"), 0 gives 6, and 1 gives 12. Slot 1 is the
        // count that the inner catch increments before rethrowing; slot 2 is declared in the outer
        // catch and takes the caught exception.
        return new Bytecode()
            .Clause(ClauseCatch, "outer", "outerEnd", "outerCatch", typeof(Exception))
            .Clause(ClauseCatch, "inner", "innerEnd", "innerCatch", typeof(ArgumentException))
            .Op(OpLoadArguments)
            .Token(typeof(int)).Op(OpDeclareLocal)
            .Slot(OpLoadSlot, 0).Int32(0).Int32(0).Op(OpCompare).Int32(1).Op(OpAdd).Int32(JumpSize).Op(OpMul)
            .Int32("table").Op(OpAdd).Op(OpJump)
            .Label("table").Jump("negative").Jump("zero").Jump("positive")
            .Label("zero").Int32(0).Return()
            .Label("positive").Slot(OpLoadSlot, 0).Return()
            .Label("negative").Try("outer").Try("inner")
            .StringToken(typeof(Jobs).GetMethod(nameof(Message))).Op(OpPushString)
            .Token(typeof(ArgumentException).GetConstructor(new[] { typeof(string) })).Op(OpNewObject).Op(OpThrow)
            .Label("innerEnd")
            .Label("innerCatch").Op(OpPop).Slot(OpLoadSlot, 1).Int32(1).Op(OpAdd).Slot(OpStoreSlot, 1).Op(OpRethrow)
            .Label("outerEnd")
            .Label("outerCatch").Token(typeof(Exception)).Op(OpDeclareLocal).Slot(OpStoreSlot, 2)
            .Results(3, 2)
            .Element(3, 0, typeof(int), code => code.Slot(OpLoadSlot, 1))
            .Element(3, 1, typeof(Exception), code => code.Slot(OpLoadSlot, 2))
            .Slot(OpLoadSlot, 3).Return();
    }

    /// <summary>
    /// StringToken reads this literal as the thrown exception's message.
    /// </summary>
    public static string Message() => "x is negative";

    /// <summary>(object value) => new object[] { value as string, (object)(long)42, (string)value }.</summary>
    public static Bytecode CastBoxTypeCheck()
    {
        // Slot 1 is the result array. The run with 12 exercises both the type check and the cast
        // on a value that is not a string.
        return new Bytecode().Op(OpLoadArguments).Results(1, 3)
            .Element(1, 0, typeof(object), code => code.Slot(OpLoadSlot, 0).Token(typeof(string)).Op(OpIsInstance))
            .Element(1, 1, typeof(object), code => code.Int32(42).Token(typeof(long)).Op(OpBox))
            .Element(1, 2, typeof(object), code => code.Slot(OpLoadSlot, 0).Token(typeof(string)).Op(OpCastClass))
            .Slot(OpLoadSlot, 1).Return();
    }

    /// <summary>(double x) => writes x to 16 new bytes and reads them back as new object[] { double, long bits }.</summary>
    public static Bytecode NativeMemory()
    {
        // Slot 1 keeps what OpAllocate returns for 16 bytes. OpPointerAddress with a type token
        // views that memory as a double or a long, so the stored double is read back once as a
        // value and once as its raw bits.
        return new Bytecode().Op(OpLoadArguments)
            .Token(typeof(object)).Op(OpDeclareLocal)
            .Int32(16).Op(OpAllocate).Slot(OpStoreSlot, 1)
            .Slot(OpLoadSlot, 1).Token(typeof(double)).Op(OpPointerAddress).Slot(OpLoadSlot, 0).Op(OpStoreIndirect)
            .Results(2, 2)
            .Element(2, 0, typeof(double), code => code.Slot(OpLoadSlot, 1).Token(typeof(double)).Op(OpPointerAddress).Token(typeof(double)).Op(OpConvert))
            .Element(2, 1, typeof(long), code => code.Slot(OpLoadSlot, 1).Token(typeof(long)).Op(OpPointerAddress).Token(typeof(long)).Op(OpConvert))
            .Slot(OpLoadSlot, 2).Return();
    }

    /// <summary>Declares a local object[] of the given length in the given slot.</summary>
    private static Bytecode Results(this Bytecode code, short slot, int length)
    {
        // The new array is stored into slot, so slot must be the index that the just-declared
        // local receives.
        return code.Token(typeof(object[])).Op(OpDeclareLocal)
            .Int32(length).Token(typeof(object)).Op(OpNewArray).Slot(OpStoreSlot, slot);
    }

    /// <summary>Stores the value that value pushes, as type, at index of the array in slot.</summary>
    private static Bytecode Element(this Bytecode code, short slot, int index, Type type, Func<Bytecode, Bytecode> value)
    {
        // The array and the index are pushed before value runs, so value's code leaves the element
        // on top, and the type token tells OpStoreElement how to store it.
        return value(code.Slot(OpLoadSlot, slot).Int32(index)).Token(type).Op(OpStoreElement);
    }
}

/// <summary>
/// The Objects job reaches this constructor, field and method by their metadata tokens.
/// </summary>
public class Counter
{
    public int Count;

    public Counter(int start)
    {
        Count = start;
    }

    public int Add(int amount)
    {
        // Add changes Count and returns the new value, so the result includes the earlier store to
        // the field.
        Count += amount;
        return Count;
    }
}

internal static class Program
{
    private static void Main()
    {
        // The arguments cover edge cases: a zero divisor, int.MaxValue plus 1 for the checked add,
        // each branch, the exception path, a non-string for the cast, and an array too short for
        // index 2.
        Show("arithmetic (7, 3)", () => Jobs.Arithmetic().Run(7, 3));
        Show("arithmetic (7, 0)", () => Jobs.Arithmetic().Run(7, 0));
        Show("arithmetic (int.MaxValue, 1)", () => Jobs.Arithmetic().Run(int.MaxValue, 1));
        Show("arguments, locals, constants (2, 5.0)", () => Jobs.ArgumentsLocalsConstants().Run(2, 5.0));
        Show("arrays (3)", () => Jobs.Arrays().Run(3));
        Show("arrays (2)", () => Jobs.Arrays().Run(2));
        Show("field, method, constructor (1)", () => Jobs.Objects().Run(1));
        Show("branch and exception (4)", () => Jobs.BranchAndException().Run(4));
        Show("branch and exception (0)", () => Jobs.BranchAndException().Run(0));
        Show("branch and exception (-4)", () => Jobs.BranchAndException().Run(-4));
        Show("cast, box, type check (\"text\")", () => Jobs.CastBoxTypeCheck().Run("text"));
        Show("cast, box, type check (12)", () => Jobs.CastBoxTypeCheck().Run(12));
        Show("native memory (1.5)", () => Jobs.NativeMemory().Run(1.5));
    }

    private static void Show(string title, Func<object> run)
    {
        string text;
        try
        {
            // Run executes inside the try, so an exception from the program is printed instead of
            // ending Main.
            text = Format(run());
        }
        catch (Exception e)
        {
            text = e.GetType().Name + ": " + e.Message;
        }
        Console.WriteLine(title + " => " + text);
    }

    private static string Format(object value)
    {
        if (value is Array array)
        {
            // Elements are formatted recursively, so an array inside the result array prints as
            // nested brackets.
            return "[" + string.Join(", ", array.Cast<object>().Select(Format)) + "]";
        }
        // An exception returned as a value, as BranchAndException returns, prints in the same form
        // as a thrown one.
        return value == null ? "null" : value is Exception e ? e.GetType().Name + ": " + e.Message : value.ToString();
    }
}
