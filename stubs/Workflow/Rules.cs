// Stands in for the Windows Workflow rules engine: the rule types that a .rules file holds, and a
// RuleEngine that runs the active rules of a rule set once each, by descending Priority, with no
// forward chaining. It evaluates by reflection on the input object the CodeDom expressions and
// statements that the shipped rules file uses.
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Workflow.Activities.Rules
{
    public class RuleDefinitions
    {
        public RuleSetCollection RuleSets { get; } = new RuleSetCollection();
    }

    public class RuleSetCollection : KeyedCollection<string, RuleSet>
    {
        protected override string GetKeyForItem(RuleSet item)
        {
            return item.Name;
        }
    }

    public class RuleSet
    {
        public string Name { get; set; }
        public List<Rule> Rules { get; } = new List<Rule>();
    }

    public class Rule
    {
        public string Name { get; set; }
        public int Priority { get; set; }
        public bool Active { get; set; } = true;
        /// <summary>
        /// In the Workflow library Condition takes any RuleCondition and the action lists hold any
        /// RuleAction; here only expression conditions and statement actions exist.
        /// </summary>
        public RuleExpressionCondition Condition { get; set; }
        public List<RuleStatementAction> ThenActions { get; } = new List<RuleStatementAction>();
        public List<RuleStatementAction> ElseActions { get; } = new List<RuleStatementAction>();
    }

    public class RuleExpressionCondition
    {
        public CodeExpression Expression { get; set; }
    }

    public class RuleStatementAction
    {
        public CodeStatement CodeDomStatement { get; set; }
    }

    public class RuleEngine
    {
        private readonly RuleSet ruleSet;

        /// <summary>
        /// The input type is not checked here: members are looked up on the object that Execute gets.
        /// </summary>
        public RuleEngine(RuleSet ruleSet, Type type)
        {
            // The Workflow engine validates the rule set against the type at this point and throws
            // on errors.
            this.ruleSet = ruleSet;
        }

        public void Execute(object input)
        {
            foreach (Rule rule in ruleSet.Rules.Where(r => r.Active).OrderByDescending(r => r.Priority))
                foreach (RuleStatementAction action in true.Equals(Evaluate(rule.Condition.Expression, input)) ? rule.ThenActions : rule.ElseActions)
                    Run(action.CodeDomStatement, input);
        }

        private static void Run(CodeStatement statement, object self)
        {
            CodeAssignStatement assign = statement as CodeAssignStatement;
            if (assign == null)
            {
                Evaluate(((CodeExpressionStatement)statement).Expression, self);
                return;
            }
            // Only assignments to fields are run; the Workflow engine also assigns properties,
            // which here fail the cast.
            CodeFieldReferenceExpression field = (CodeFieldReferenceExpression)assign.Left;
            object target = Evaluate(field.TargetObject, self);
            target.GetType().GetField(field.FieldName).SetValue(target, Evaluate(assign.Right, self));
        }

        private static object Evaluate(CodeExpression expression, object self)
        {
            if (expression is CodeThisReferenceExpression)
                return self;
            if (expression is CodePrimitiveExpression)
                return ((CodePrimitiveExpression)expression).Value;
            CodeFieldReferenceExpression field = expression as CodeFieldReferenceExpression;
            if (field != null)
            {
                object target = Evaluate(field.TargetObject, self);
                return target.GetType().GetField(field.FieldName).GetValue(target);
            }
            CodePropertyReferenceExpression property = expression as CodePropertyReferenceExpression;
            if (property != null)
            {
                object target = Evaluate(property.TargetObject, self);
                return target.GetType().GetProperty(property.PropertyName).GetValue(target, null);
            }
            CodeMethodInvokeExpression invoke = expression as CodeMethodInvokeExpression;
            if (invoke != null)
            {
                object target = Evaluate(invoke.Method.TargetObject, self);
                object[] args = invoke.Parameters.Cast<CodeExpression>().Select(p => Evaluate(p, self)).ToArray();
                return target.GetType().GetMethods()
                    .First(m => m.Name == invoke.Method.MethodName && m.GetParameters().Length == args.Length)
                    .Invoke(target, args);
            }
            CodeBinaryOperatorExpression binary = (CodeBinaryOperatorExpression)expression;
            // Of the binary operators only BooleanOr is evaluated, where the Workflow engine takes
            // all of them.
            if (binary.Operator != CodeBinaryOperatorType.BooleanOr)
                throw new NotSupportedException(binary.Operator.ToString());
            return (bool)Evaluate(binary.Left, self) || (bool)Evaluate(binary.Right, self);
        }
    }
}
