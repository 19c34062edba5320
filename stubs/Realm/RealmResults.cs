// Stand-in for Realm .NET (queries): live results whose LINQ queries re-run over the current
// objects of the store on each read, raise a Reset after each committed write, and Filter().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Realms
{
    public interface IRealmCollection<out T> : IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
    }

    public static class CollectionExtensions
    {
        /// <summary>
        /// Applies a string predicate of comparisons "Prop == value" or "Prop != value" (int, bool or
        /// quoted string values) or TRUEPREDICATE / FALSEPREDICATE joined by AND / OR; an empty
        /// predicate filters nothing.
        /// </summary>
        public static IQueryable<T> Filter<T>(this IQueryable<T> query, string predicate)
        {
            if (string.IsNullOrWhiteSpace(predicate))
            {
                return query;
            }
            var tokens = Regex.Matches(predicate, @"\s*('(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|==|!=|&&|\|\||[^\s=!'""&|]+)")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            var x = Expression.Parameter(typeof(T), "x");
            var equals = typeof(object).GetMethod(nameof(object.Equals), new[] { typeof(object), typeof(object) });
            var position = 0;
            bool Next(string word, string symbol) => position < tokens.Count
                && (tokens[position].Equals(word, StringComparison.OrdinalIgnoreCase) || tokens[position] == symbol) && ++position > 0;
            Expression Comparison()
            {
                if (Next("TRUEPREDICATE", null) || Next("FALSEPREDICATE", null))
                {
                    return Expression.Constant(tokens[position - 1].Equals("TRUEPREDICATE", StringComparison.OrdinalIgnoreCase));
                }
                var property = Expression.Property(x, tokens[position++]);
                var op = tokens[position++];
                var text = tokens[position++];
                var type = Nullable.GetUnderlyingType(property.Type) ?? property.Type;
                object value = null;
                if (text[0] == '\'' || text[0] == '"')
                {
                    value = Regex.Replace(text.Substring(1, text.Length - 2), @"\\(.)", "$1");
                }
                else if (!text.Equals("null", StringComparison.OrdinalIgnoreCase))
                {
                    value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                Expression test = Expression.Call(equals, Expression.Convert(property, typeof(object)), Expression.Constant(value, typeof(object)));
                return op == "==" ? test : op == "!=" ? Expression.Not(test) : throw new NotSupportedException($"Operator '{op}' in '{predicate}'");
            }
            Expression And()
            {
                var e = Comparison();
                while (Next("AND", "&&"))
                {
                    e = Expression.AndAlso(e, Comparison());
                }
                return e;
            }
            var body = And();
            while (Next("OR", "||"))
            {
                body = Expression.OrElse(body, And());
            }
            return query.Where(Expression.Lambda<Func<T, bool>>(body, x));
        }
    }

    /// <summary>
    /// Runs a query composed on a root of live results: the root is swapped for the root's current
    /// objects and the expression evaluated by LINQ to objects, under the store's lock.
    /// </summary>
    internal class RealmQueryProvider : IQueryProvider
    {
        readonly Func<IQueryable> _source;
        internal readonly Func<RealmStore> Store;
        internal object Root;

        internal RealmQueryProvider(Func<RealmStore> store, Func<IQueryable> source)
        {
            Store = store;
            _source = source;
        }

        public IQueryable CreateQuery(Expression expression) => (IQueryable)Activator.CreateInstance(
            typeof(RealmResults<>).MakeGenericType(expression.Type.GetInterfaces().Concat(new[] { expression.Type })
                .First(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()),
            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this, expression }, null);

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) => new RealmResults<TElement>(this, expression);

        public object Execute(Expression expression) => Run(_ => Snapshot(expression, (p, e) => p.Execute(e)));

        public TResult Execute<TResult>(Expression expression) => Run(_ => Snapshot(expression, (p, e) => p.Execute<TResult>(e)));

        internal TResult Run<TResult>(Func<RealmStore, TResult> run)
        {
            var store = Store();
            lock ((object)store ?? this)
            {
                return run(store);
            }
        }

        internal TResult Snapshot<TResult>(Expression expression, Func<IQueryProvider, Expression, TResult> run)
        {
            var source = _source();
            var root = Expression.Constant(source, typeof(IQueryable<>).MakeGenericType(source.ElementType));
            return run(source.Provider, new RootReplacer(Root, root).Visit(expression));
        }

        class RootReplacer : ExpressionVisitor
        {
            readonly object _root;
            readonly Expression _replacement;

            public RootReplacer(object root, Expression replacement)
            {
                _root = root;
                _replacement = replacement;
            }

            protected override Expression VisitConstant(ConstantExpression node) => node.Value == _root ? _replacement : node;
        }
    }

    internal class RealmResults<T> : IOrderedQueryable<T>, IRealmCollection<T>
    {
        readonly RealmQueryProvider _provider;
        List<T> _cache;
        int _stamp;
        RealmStore _subscribed;
        SynchronizationContext _context;
        NotifyCollectionChangedEventHandler _collectionChanged;
        PropertyChangedEventHandler _propertyChanged;

        internal RealmResults(Func<RealmStore> store, Func<IEnumerable<T>> source)
        {
            _provider = new RealmQueryProvider(store, () => source().ToList().AsQueryable()) { Root = this };
            Expression = Expression.Constant(this);
        }

        /// <summary>
        /// The backlink of owner (or of the object that replaced it under its key): stored objects of
        /// type T whose property child refers to it; empty while it is not managed.
        /// </summary>
        internal RealmResults(RealmObject owner, PropertyInfo child)
            : this(() => owner.Current.Store, () => owner.Current.Store?.ObjectsOf(typeof(T)).Where(o => child.GetValue(o) == owner.Current).Cast<T>() ?? Enumerable.Empty<T>())
        {
        }

        internal RealmResults(RealmQueryProvider provider, Expression expression)
        {
            _provider = provider;
            Expression = expression;
        }

        public Type ElementType => typeof(T);

        public Expression Expression { get; }

        public IQueryProvider Provider => _provider;

        public int Count => Materialize().Count;

        public T this[int index] => Materialize()[index];

        public IEnumerator<T> GetEnumerator() => Materialize().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The current result as a snapshot; reused until the next commit, but never inside a write
        /// transaction, where objects change without a commit.
        /// </summary>
        List<T> Materialize() => _provider.Run(store =>
        {
            if (store != null && !store.InWrite && _cache != null && _stamp == store.Stamp)
            {
                return _cache;
            }
            var result = _provider.Snapshot(Expression, (p, e) => p.CreateQuery<T>(e).ToList());
            if (store != null && !store.InWrite)
            {
                _cache = result;
                _stamp = store.Stamp;
            }
            return result;
        });

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add { Subscribe(); _collectionChanged += value; }
            remove { _collectionChanged -= value; Unsubscribe(); }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { Subscribe(); _propertyChanged += value; }
            remove { _propertyChanged -= value; Unsubscribe(); }
        }

        void Subscribe()
        {
            if (_subscribed == null && (_subscribed = _provider.Store()) != null)
            {
                _context = SynchronizationContext.Current;
                _subscribed.Committed += OnCommitted;
            }
        }

        void Unsubscribe()
        {
            if (_collectionChanged == null && _propertyChanged == null && _subscribed != null)
            {
                _subscribed.Committed -= OnCommitted;
                _subscribed = null;
            }
        }

        /// <summary>
        /// Raised on the synchronization context of the first subscriber, as Realm notifies on the
        /// thread that owns the collection.
        /// </summary>
        void OnCommitted()
        {
            void Raise(object state)
            {
                _collectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
                _propertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
            if (_context != null && _context != SynchronizationContext.Current)
            {
                _context.Post(Raise, null);
            }
            else
            {
                Raise(null);
            }
        }
    }
}
