using System;
using System.ServiceModel.Description;

namespace PRIRORA.NetworkUtils
{
    /// <summary>
    /// Swaps the serializer behaviour of every operation of a contract for one of the caller's.
    /// </summary>
    public class OperationBehaviorReplacer
    {
        #region Fields

        private readonly Func<OperationDescription, IOperationBehavior> m_makeBehavior;

        #endregion

        #region Constructors

        /// <summary />
        /// <param name="makeBehavior">Makes the replacement behaviour for one operation.</param>
        public OperationBehaviorReplacer(Func<OperationDescription, IOperationBehavior> makeBehavior)
        {
            m_makeBehavior = makeBehavior;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Remove each operation's <see cref="DataContractSerializerOperationBehavior"/> and add
        /// the one made for that operation. Call it before a channel is created from the contract.
        /// </summary>
        /// <param name="contract">The contract of a channel factory's endpoint.</param>
        public void ReplaceOperationContractBehavior(ContractDescription contract)
        {
            foreach (var operation in contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(m_makeBehavior(operation));
            }
        }

        #endregion
    }
}
