using System.Text.Json;

namespace CYLAREX.VALRINEX.Hub.Models.Search
{
    public static class SearchExtensions
    {
        /// <summary>
        /// A condition; the value becomes JSON (an enum as the string of its name).
        /// </summary>
        public static Condition ToSearchCondition(Operator ope, string name, object? value)
        {
            return new Condition
            {
                ope = ope,
                name = name,
                value = value is Enum e ? JsonSerializer.SerializeToElement(e.ToString()) : JsonSerializer.SerializeToElement(value, value?.GetType() ?? typeof(object)),
            };
        }

        /// <summary>
        /// AND or OR of the operations.
        /// </summary>
        public static Operation ToSearchCombination(Operator ope, IEnumerable<Operation> ops)
        {
            return new Combination
            {
                ope = ope,
                operations = ops.ToList(),
            };
        }
    }
}
