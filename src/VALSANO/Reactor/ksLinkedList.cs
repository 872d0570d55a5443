/*
 * A singly linked list implementing IList<T> that stays editable while it is being enumerated.
 * GetEnumerator records the node it is on and the live node before it in m_current and m_previous.
 * The insert and remove methods read and adjust those two fields, so edits made next to the walk
 * keep it consistent. Removal unlinks a node from the chain but keeps its Next link and sets its
 * Removed flag, so a walk standing on it can still step forward. Index-based calls walk from the
 * head, except the last index, which is read from the tail.
 */
using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor
{

public class ksLinkedList<T> : IList<T>
{
  private class Node
  {
    public T     Value;
    public Node  Next;
    /// <summary>
    /// Set once the node is unlinked; the walk reads it to skip the node and to keep its previous
    /// node unchanged.
    /// </summary>
    public bool  Removed;

    public Node( T value )
    {
      Value = value;
    }
  }
  
  private Node    m_head;
  private Node    m_tail;
  /// <summary>
  /// Node the running enumeration is on, set only inside GetEnumerator and reset to null when a
  /// walk reaches the end.
  /// </summary>
  private Node    m_current;
  /// <summary>
  /// Last live node before m_current, or null when m_current is the first live item; insertions
  /// before the walk are spliced in after it.
  /// </summary>
  private Node    m_previous;
  private int     m_count;
  
  public int Count                        { get { return m_count; } }
  public bool IsReadOnly                  { get { return false; } }
  public T First                          { get { return ( m_head != null ) ? m_head.Value : default( T ); } }
  public T Last                           { get { return ( m_tail != null ) ? m_tail.Value : default( T ); } }
  public T Current                        { get { return ( m_current != null ) ? m_current.Value : default( T ); }
                                            set
                                            {
                                              if( m_current == null )
                                              {
                                                throw new System.MemberAccessException( "Current can only be set while iterating the list." );
                                              }
                                              m_current.Value = value;
                                            }
                                          }
  
  /// <summary>
  /// Both accessors check 0 &lt;= index &lt; Count first, because GetNodeAt does no checking of its
  /// own.
  /// </summary>
  public T this[int index]                { get { ValidateIndex( index ); return GetNodeAt( index ).Value;  }
                                            set { ValidateIndex( index ); GetNodeAt( index ).Value = value; } }

  public void Add( T value )
  {
    Node node   = new Node( value );
    
    if( m_tail != null )
    {
      m_tail.Next = node;
    }
    
    m_tail = node;
    
    if( m_head == null )
    {
      m_head = node;
    }
    
    m_count++;
  }
  
  public void Insert( int index, T value )
  {
    // Count itself is a valid position here: with Count 3, index 3 appends through Add, which also
    // covers an empty list.
    ValidateIndex( index, m_count + 1 );
    
    if( index == m_count )
    {
      Add( value );
      return;
    }
    
    Node node   = new Node( value );
    
    if( index == 0 )
    {
      node.Next = m_head;
      m_head    = node;
      // A walk with no previous node is on the first live item, so the new head precedes it.
      if( m_current != null && m_previous == null )
      {
        m_previous = node;
      }
    }
    else
    {
      Node prev = GetNodeAt( index - 1 );
      node.Next = prev.Next;
      prev.Next = node;
      // Splicing right after the walk's previous node puts the new node between it and m_current,
      // so it becomes the new previous.
      if( prev == m_previous )
      {
        m_previous = node;
      }
    }

    m_count++;
  }
  
  public void InsertPrevious( T value )
  {
    Node node   = new Node( value );
    
    // With no walk running, m_previous is null, so the value is simply prepended at the head.
    if( m_previous == null )
    {
      node.Next = m_head;
      m_head    = node;
      // Before the head item the new node is also the previous one, while a walk is running.
      if( m_current != null )
      {
        m_previous    = node;
      }
    }
    else
    {
      node.Next       = m_previous.Next;
      m_previous.Next = node;
      // Moving m_previous onto the new node makes a second InsertPrevious land after this one, so
      // insertion order is kept.
      m_previous      = node;
    }

    // The new node is last when the list was empty or when nothing followed the previous node.
    if( node.Next == null )
    {
      m_tail = node;
    }
    
    m_count++;
  }
  
  public void InsertNext( T value )
  {
    if( m_current == null )
    {
      Add( value );
      return;
    }
    
    Node node   = new Node( value );
    
    // A removed current node is no longer in the chain, so the new node goes where it was: after
    // the previous live node, or as the head.
    if( m_current.Removed )
    {
      if( m_previous == null )
      {
        node.Next           = m_head;
        m_head              = node;
      }
      else
      {
        node.Next           = m_previous.Next;
        m_previous.Next     = node;
      }
    }
    else
    {
      node.Next             = m_current.Next;  
    }

    if( node.Next == null )
    {
      m_tail = node;
    }
    
    // The walk reads current.Next when it resumes, so pointing it here makes the new item the next
    // one visited, even when the current node was removed.
    m_current.Next      = node;
    
    m_count++;
  }
  
  public bool RemoveCurrent()
  {
    if( m_current != null && !m_current.Removed )
    {
      Remove( m_previous, m_current );
      return true;
    }

    return false;
  }

  public bool Remove( T value )
  {
    // Checking the walk's item first removes it without a scan and, with duplicates, removes that
    // copy rather than an earlier equal one.
    if( m_current != null && !m_current.Removed && EqualityComparer<T>.Default.Equals( m_current.Value, value ) )
    {
      Remove( m_previous, m_current );
    }
    else
    {
      // Otherwise the first equal node from the head is removed; unlinked nodes can't be reached
      // from the head, so they are never matched.
      Node node         = m_head;
      Node previous     = null;
      
      while( node != null && !EqualityComparer<T>.Default.Equals( node.Value, value ) )
      {
        previous        = node;
        node            = node.Next;
      }

      if( node == null )
      {
        return false;
      }
      
      Remove( previous, node );
    }
    
    return true;
  }
  
  public void RemoveAt( int index )
  {
    ValidateIndex( index );

    // The head has no predecessor, so it is removed with a null previous; index 2, for example,
    // unlinks the node after GetNodeAt(1).
    if( index == 0 )
    {
      Remove( null, m_head );
      return;
    }

    Node prev = GetNodeAt( index - 1 );
    Remove( prev, prev.Next );
  }
  
  public void Clear()
  {
    // Cutting every Next link means a walk in progress finds no next node and ends after its
    // current item.
    Node node           = m_head;
    while( node != null )
    {
      Node next         = node;
      node              = node.Next;
      next.Next         = null;
    }
    
    m_head              = null;
    m_tail              = null;
    m_current           = null;
    m_previous          = null;
    m_count             = 0;
  }
  
  /// <summary>
  /// Returns the position of the first equal value by EqualityComparer&lt;T&gt;.Default, or -1; for
  /// A, B, A, searching A gives 0.
  /// </summary>
  public int IndexOf( T value )
  {
    Node node           = m_head;
    int index           = 0;

    while( node != null )
    {
      if( EqualityComparer<T>.Default.Equals( node.Value, value ) )
      {
        return index;
      }
      
      node              = node.Next;
      index++;
    }
    
    return -1;
  }
  
  public bool Contains( T value )
  {
    return ( IndexOf( value ) != -1 );
  }
  
  public void CopyTo( T[] array, int arrayIndex )
  {
    if( array == null )
    {
      throw new System.ArgumentNullException( "array" );
    }
    if( arrayIndex < 0 )
    {
			throw new System.ArgumentOutOfRangeException( "arrayIndex", arrayIndex, "arrayIndex cannot be less than 0" );
    }
    // The target needs room for every item from arrayIndex on: Count 3 at arrayIndex 2 needs a
    // Length of at least 5.
    if( array.Length < arrayIndex + m_count )
    {
			throw new System.ArgumentException( "array size is too small.  array.Length: " + array.Length + " arrayIndex: " + arrayIndex + "Count: " + m_count );
    }
    
    Node node           = m_head;
    while( node != null )
    {
      array[arrayIndex] = node.Value;
      node              = node.Next;
      arrayIndex++;
    }
  }
  
  public IEnumerator<T> GetEnumerator()
  {
    Node current = m_head;
    Node previous = null;
    
    while( current != null )
    {
      // A node reached through a removed node's kept link may itself have been removed since, so
      // flagged nodes are passed over without being yielded.
      if( !current.Removed )
      {
        m_current         = current;
        // Published before the yield so that edits made in the caller's loop body know where the
        // walk stands.
        m_previous        = previous;

        yield return current.Value;

        // If the item was removed during the yield, previous stays on the last live node.
        if( !current.Removed )
        {
          previous      = current;
        }
      }

      current           = current.Next;
    }

    m_current           = null;
    m_previous          = null;
  }
  
  IEnumerator IEnumerable.GetEnumerator()
  {
    return GetEnumerator();
  }
  
  /// <summary>
  /// Accepts 0 &lt;= index &lt; count; Insert passes Count + 1 so that appending at the end is
  /// allowed.
  /// </summary>
  private void ValidateIndex( int index, int count )
  {
    if( index < 0 || index >= count )
    {
			throw new System.ArgumentOutOfRangeException( "index", "Index " + index + " out of range. Count: " + m_count );
    }
  }
  
  private void ValidateIndex( int index )
  {
    ValidateIndex( index, m_count );
  }
  
  /// <summary>
  /// Callers validate the index first; index k costs k steps from the head, except the last index,
  /// which is returned from the tail.
  /// </summary>
  private Node GetNodeAt( int index )
  {
    if( index == m_count - 1 )
    {
      return m_tail;
    }

    Node node           = m_head;
    for( int i = 0; i < index; i++ )
    {
      node              = node.Next;
    }
    return node;
  }
  
  /// <summary>
  /// Unlinks node given its live predecessor, or null when node is the head; previous.Next is
  /// overwritten with node.Next, so the predecessor must be the real one.
  /// </summary>
  private void Remove( Node previous, Node node )
  {
    // Removing the enumerator's previous node steps it back, so later edits link from a live node.
    if( node == m_previous )
    {
      m_previous        = previous;
    }

    if( previous != null )
    {
      previous.Next     = node.Next;
    }
    
    // Removing the tail makes its predecessor the tail, or null when the list becomes empty.
    if( node == m_tail )
    {
      m_tail = previous;
    }
    
    if( node == m_head )
    {
      m_head = node.Next;
    }

    m_count--;
    
    // node.Next is left intact so that a walk standing on this node can still step to what
    // followed it.
    node.Removed        = true;
  }
}

}
