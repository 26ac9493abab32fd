// Stand-in assembly attributes: the game overrides the framework's protected internal members.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo( "Armada" )]
