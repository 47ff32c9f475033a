/*
 * Declares empty internal classes, generic classes and interfaces in the ojexk namespace, plus
 * INodeExistence. None of the empty types declares members, fields or constructors beyond the
 * default. Code holding them can therefore only create, store, pass or compare references.
 * INodeExistence is the only declaration with a contract: a single yes-or-no query about a
 * NodePath.
 */
namespace ojexk
{
	// Types that only the signatures in merged.cs, sources.cs and declarations.cs name.
	// No code reaches them beyond those signatures, so each is declared in its plainest form.
	internal class aiwix { }
	internal class akjfi { }
	/// <summary>
	/// The type parameter has no constraints, so any type argument is accepted.
	/// </summary>
	internal class apgki<T> { }
	internal class aqpoo { }
	internal class asezp { }
	internal class bonpb { }
	internal class bqjen { }
	internal class brptf<T> { }
	internal class bzuls<T> { }
	internal class bzxbx { }
	internal class crdzv<T1, T2> { }
	internal class dfpjx { }
	/// <summary>
	/// With no members, any class can implement this interface without adding code.
	/// </summary>
	internal interface dzfuv { }
	internal class eyxre { }
	internal class gsxug { }
	internal class hkqdg { }
	internal class hynms { }
	internal class ilkcx { }
	internal class jfaeg { }
	internal class kbfbe { }
	internal class kxkzy { }
	internal class kysxd<T> { }
	internal interface ladip { }
	internal class lfvgf { }
	internal class lhspv { }
	internal class ltujm { }
	internal interface INodeExistence
	{
		/// <summary>
		/// Implementers report whether the given path exists; the interface fixes only the
		/// signature, so handling of a null or unusual path is left to each implementation.
		/// </summary>
		bool Exists(NodePath path);
	}
	internal interface muqgf { }
	internal class mwlxa { }
	internal interface nezwm { }
	internal class nggnw { }
	internal class omsxm { }
	internal class osrkq { }
	internal class parxf { }
	internal class pckfc { }
	internal class phejy { }
	internal interface pqbul { }
	internal class pqsuq { }
	internal interface pvjob { }
	internal class qakzi<T> { }
	internal class qmifa { }
	internal class qshkh { }
	internal interface qxuej { }
	internal class rrvli { }
	internal class rtrlt { }
	internal class sfznu { }
	internal interface shwyk { }
	internal class skjuu { }
	internal class srgov { }
	internal class sysfu { }
	internal interface tbmca { }
	internal interface tcqft { }
	internal class tfhis { }
	internal interface thnpr { }
	internal class tkwck { }
	internal class tmihz { }
	internal interface tpbxh { }
	internal class tpckh { }
	internal class tzevj { }
	internal class ufnwf { }
	internal class ugpby<T> { }
	internal class ukijw { }
	internal class upuft { }
	internal class uwxpa<T> { }
	internal class vgqpq { }
	internal class vjnwd { }
	internal class yirug { }
	internal class zbhju { }
	internal class zjxgz { }
	internal class zsswu { }
}
