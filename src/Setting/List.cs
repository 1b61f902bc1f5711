/*
 * Holds a single ListItem in a public field, not a collection.
 */
using System.Collections.Generic;

public class List
{
    public ListItem item;
}
