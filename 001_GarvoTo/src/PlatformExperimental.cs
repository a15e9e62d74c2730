/*
 * Declares two assembly-level attributes, each of which stores the one string passed to its
 * constructor in a private field.
 */
using System;


[AttributeUsage(AttributeTargets.Assembly)]
public class GitHash : Attribute
{
    string hash;

    public GitHash(string txt)
    {
        this.hash = txt;
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
public class BuildID : Attribute
{
    string buildid;

    public BuildID(string txt)
    {
        this.buildid = txt;
    }
}
