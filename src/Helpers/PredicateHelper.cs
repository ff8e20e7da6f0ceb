/*
 * Combines predicates: And is true when all of them hold, which is true for none, and Or is true
 * when any holds, which is false for none.
 */
namespace TimeTracking.Helpers;

public static class PredicateHelper
{
    public static Predicate<T> And<T>(IEnumerable<Predicate<T>> predicates)
    {
        return new Predicate<T>(item => predicates.All(predicate => predicate(item)));
    }

    public static Predicate<T> Or<T>(IEnumerable<Predicate<T>> predicates)
    {
        return new Predicate<T>(item => predicates.Any(predicate => predicate(item)));
    }
}
