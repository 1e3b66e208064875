using System;

namespace Evvovik.Discovery
{
   /// <summary>
   /// A discovery command, such as "Search". Its name is required.
   /// </summary>
   public class Command
   {
      public string Name { get; }

      public Command(string name)
      {
         Name = name ?? throw new ArgumentNullException(nameof(name));
      }

      public override string ToString() => Name;
   }
}
