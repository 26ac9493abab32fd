/*
 * Fibonacci heap node: Left and Right form a circular sibling list, Child points into the child
 * list, and Init resets a node to a lone self-linked node with the given key.
 */
using ArmadaData;

namespace Armada
{
    public class FibonacciHeapNode
    {
        public void Init( FInt key )
        {
            this.Right = this;
            this.Left = this;
            this.Key = key;
            this.Child = null;
            this.Parent = null;
            this.Mark = false;
            this.Degree = 0;
        }

        public FibonacciHeapNode Child{ get; set; }
        public FibonacciHeapNode Left{ get; set; }
        public FibonacciHeapNode Parent{ get; set; }
        public FibonacciHeapNode Right{ get; set; }

        public bool Mark{ get; set; }
        public FInt Key { get; set; }
        public int Degree { get; set; }
    }
}
