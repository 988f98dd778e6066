/*
 * Describes how one entity type is stored: an expression selecting its key, named reference
 * expressions, and expressions for members left out.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace melveVik.Services.Data.Core
{
    public class EntityConfiguration<T>
    {

        /// <summary>
        /// Null until set; EntityRepository compiles it in its constructor to read each entity's
        /// key.
        /// </summary>
        public Expression<Func<T, object>>? Id { get; set; }

        public List<EntityReference<T>> References { get; } = new();

        public List<Expression<Func<T, object>>> Ignores { get; } = new();

    }

    public class EntityReference<T>
    {

        public EntityReference(string name, Expression<Func<T, object>> expression)
        {
            Name = name;
            Expression = expression;
        }



        public string Name { get; }

        public Expression<Func<T, object>> Expression { get; }

    }
}
