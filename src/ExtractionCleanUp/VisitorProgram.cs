/*
 * Visitor that, while a fragment is walked, collects the rewritten text of every variable
 * reference and of each select element shaped like name = expression, so @total = SUM(x) is stored
 * as TOTAL = SUM(x).
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ToolsResearch
{
    internal class MyVisitor : TSqlFragmentVisitor
    {

        public List<string> variables = new List<string>();

        public List<string> selectElement = new List<string>();

        public override void Visit(FunctionCall node)
        {
            base.Visit(node);
        }

        public override void Visit(SelectElement node)
        {
            string text = node.ToSnowSqlString();

            if (Regex.IsMatch(text, @"^\w+\s*="))
            {
                this.selectElement.Add(text);
            }

            base.Visit(node);
        }

        public override void Visit(VariableReference node)
        {
            this.variables.Add(node.ToSnowSqlString());

            base.Visit(node);
        }
    }
}
