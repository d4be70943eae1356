/*
 * These tests cover the Utils string helpers. They parse T-SQL with ParseSql and render it with
 * ToSnowSqlString. They also rewrite nested block comments, collect comment tokens between token
 * indexes, and inline script variables with ReplaceSqlVariables.
 */
using Xunit;

namespace ToolsResearch.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ToSnowSqlStringCleansIdentifiersTypesAndVariables()
        {
            var script = Utils.ParseSql("SELECT [a b], [x%], [1st], [order], CAST(@v AS MONEY)").script;

            // Traced case by case: [a b] loses its space, % becomes PERCENTAGE, a leading digit
            // gets "_", the keyword order gets "_" appended, MONEY becomes NUMERIC, and @v becomes
            // V, or ? when escapeVariables is true.
            Assert.Equal("SELECT ab, xPERCENTAGE, _1st, order_, CAST(V AS NUMERIC)", script.ToSnowSqlString());
            Assert.Equal("SELECT ab, xPERCENTAGE, _1st, order_, CAST(? AS NUMERIC)", script.ToSnowSqlString(escapeVariables: true));
        }

        [Fact]
        public void CommentsAreFixedAndCollected()
        {
            Assert.Equal("/*** a ** b ** c ***/", Utils.FixComment("/* a /* b */ c */"));
            Assert.Equal("/* a */", Utils.FixComment("/* a */"));

            var script = Utils.ParseSql("-- a\n/* b */\nSELECT 1;").script;

            // Each comment is followed by a newline. By default "--" becomes "//", and passing
            // false keeps "--".
            Assert.Equal("// a\n/* b */\n", script.ToStringSQLComments(0, script.LastTokenIndex));
            Assert.Equal("-- a\n/* b */\n", script.ToStringSQLComments(0, script.LastTokenIndex, false));
        }

        [Fact]
        public void ReplaceSqlVariablesInlinesOnlyVariablesSetOnce()
        {
            Assert.Equal("SELECT /* $v = */ 5;", Utils.ReplaceSqlVariables("SET $v = 5;\nSELECT $v;"));
            // A variable set twice is not inlined. Only the $ is stripped from its SET targets.
            Assert.Equal("SET w = 1;\nSET w = 2;\nSELECT $w;", Utils.ReplaceSqlVariables("SET $w = 1;\nSET $w = 2;\nSELECT $w;"));
            Assert.Equal("SELECT /* $v = */ 5, /* $vx = */ 6;", Utils.ReplaceSqlVariables("SET $v = 5;\nSET $vx = 6;\nSELECT $v, $vx;"));
            // $wx is set once, so its value is inlined into "SET w" and its own SET line becomes
            // empty. $w is set twice, so it stays as it is.
            Assert.Equal("SET w = 1;\n\nSET w = /* $wx = */ 2;\n\nSELECT $w;", Utils.ReplaceSqlVariables("SET $wx = 2;\nSET $w = 1;\nSET $w = $wx;\nSELECT $w;"));
        }
    }
}
