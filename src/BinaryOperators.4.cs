using System;
using System.Reflection;

public partial class BinaryOperators {
    private sealed partial class PairBox : AccessorBase {
        private Operand first;

        private Operand second;

        public override Type GetValueType() {
            return this.first.GetValueType();
        }

        /// <summary>
        /// The copy shares the same first and second operands, so writes through either copy reach
        /// the same slots.
        /// </summary>
        public override Operand Clone() {
            Operand operand = this.first;
            return new PairBox(operand, this.second);
        }

        public override object GetValue() {
            return this.first.GetValue();
        }

        /// <summary>
        /// Writes first, then copies first's stored value into second. Copying the result rather
        /// than the raw argument means second receives the value after first's own conversion. For
        /// example, writing 3.7 into a short slot gives second 4, not 3.7, because Convert.ToInt16
        /// rounds. If second's SetValue throws, first has already changed.
        /// </summary>
        public override void SetValue(object value) {
            this.first.SetValue(value);
            this.second.SetValue(this.first.GetValue());
        }

        public override bool HasValue() {
            Operand operand = this.first;
            return operand != null;
        }
    }
}
