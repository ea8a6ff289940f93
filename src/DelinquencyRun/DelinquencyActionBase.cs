/*
 * Runs a delinquency action against an account delinquency, guarded by an optional condition
 * formula. Invoke evaluates the formula against the account proxy and calls the subclass's
 * PerformInvoke only when that evaluation succeeds and yields true. The results of both steps are
 * combined into one Result.
 */
namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    using Welririx.Core;

    public abstract class DelinquencyActionBase
    {
        public PerformDMSActionType PerformOn { get; private set; }

        public IEventHandler ConditionFormula { get; private set; }

        public int DisplayOrder { get; private set; }

        public Milestone Milestone { get; private set; }

        protected DelinquencyActionBase(Milestone milestone, PerformDMSActionType performOn, int displayOrder, IEventHandler conditionFormula)
        {
            PerformOn = performOn;
            DisplayOrder = displayOrder;
            ConditionFormula = conditionFormula;
            Milestone = milestone;
        }

        public Result Invoke(Common.AccountDelinquency accountDelinquency)
        {
            bool isPassCond = false;
            Result evaluateResult = EvaluateConditionFormula(accountDelinquency.Account.AccountProxy, out isPassCond);
            
            // A failed evaluation is returned as is and the action is skipped; a passing
            // evaluation has the action's result added to it.
            if(evaluateResult.IsSuccess)
            {
                if (isPassCond)
                {
                    evaluateResult += PerformInvoke(accountDelinquency);
                }
            }

            return evaluateResult;
        }

        private Result EvaluateConditionFormula(IAccount account, out bool isPassCondition)
        {
            Result result = Result.Success;
            // With no formula, or with a handler key of 1 or less, the condition passes by
            // default.
            isPassCondition = true;

            if (ConditionFormula != null && ConditionFormula.HandlerKey > 1)
            {
                // The handler's boolean output replaces the default true, and its Result is added
                // to the success result.
                result += ServerApplication.InvokeSpecificEvent<bool>(ConditionFormula, out isPassCondition, account);
            }

            return result;
        }

        protected abstract Result PerformInvoke(Common.AccountDelinquency accountDelinquency);
    }
}
