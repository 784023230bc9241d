/*
 * Checks that SingleFlightInstance runs its factory once. Callers that arrive while the first task
 * is pending share it, and a caller after completion gets the same result.
 */
using System.Threading.Tasks;
using Torsavan.Product.Core.Infrastructure;
using Xunit;

namespace Torsavan.AiTaskPane.Tests
{
    public class SingleFlightInstanceTests
    {
        [Fact]
        public async Task A_second_start_while_one_runs_shares_it_instead_of_starting_again()
        {
            int starts = 0;
            // The factory's task stays pending until SetResult, so the second GetAsync is sure to
            // arrive mid-flight.
            var creation = new TaskCompletionSource<object>();
            var instance = new SingleFlightInstance<object>(() => { starts++; return creation.Task; });

            Task<object> first = instance.GetAsync();
            Task<object> second = instance.GetAsync();
            var value = new object();
            creation.SetResult(value);

            Assert.Same(value, await first);
            Assert.Same(value, await second);
            Assert.Same(value, await instance.GetAsync());
            // One start across three calls, including the call after completion, shows that the
            // finished value is kept rather than recreated.
            Assert.Equal(1, starts);
        }
    }
}
