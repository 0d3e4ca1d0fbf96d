/*
 * Turns an XML grammar description into parser rules. Each token element becomes a TokenType, and
 * each rule element becomes a named rule whose body is built recursively from its child elements
 * through a table that maps element names to builder methods. Import first registers placeholder
 * rules for every name and only then builds the bodies, so matchrule can refer to rules defined
 * later. Calling Import again appends token types and adds new alternatives to rules that already
 * exist. Select rules with an output template turn the matched child results into XML through
 * BuildOutput, which looks up child results by their bind names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obledor.PEG.Rules;

namespace Obledor.PEG.Importers;

/// <summary>
/// Acts as a rule set whose start rule is the first imported rule; it also supplies a tokenizer
/// built from the imported token types.
/// </summary>
public class XmlGrammarImporter<TCursor> : IRuleSet<XResultUnion, TCursor>, IRuleSetWithTokenizer
{
	/// <summary>
	/// One entry in the element-name table; BuildRule finds the first entry whose Name equals an
	/// element's local name and calls its Handler on that element.
	/// </summary>
	public class RuleHandlerInfo
	{
		public string                              Name        { get; set; }
		public bool                                IsExtended  { get; set; }
		public Func<XElement, IRule<XResultUnion, TCursor>> Handler     { get; set; }
	}
	
	/// <summary>
	/// Memoize setting given to each rule created by Import; a rule element's own memoize attribute
	/// overrides it.
	/// </summary>
	public bool                       Memoize       = true;
	/// <summary>
	/// Lookup table consulted by BuildRule; adding an entry with a new Name adds a new element kind
	/// to the grammar language.
	/// </summary>
	public List<RuleHandlerInfo>      RuleParsers;
	
	/// <summary>
	/// Named text transforms that a token's process attribute can chain, for example
	/// process="string, lowercase"; entries must be added before Import reads the tokens that use
	/// them.
	/// </summary>
	public Dictionary<string, Func<string, string>>  Processors  = new() {
		{ "string",     TokenTypeFactory.ProcessRemoveQuotesAndUnescapeDoublequotes }, 
		{ "trim",       s => s.Trim()},
		{ "lowercase",  s => s.ToLowerInvariant() },
		{ "uppercase",  s => s.ToUpperInvariant() },
	};
	
	/// <summary>
	/// Accumulates across Import calls, in document order; BuildTerminalRule and the tokenizer both
	/// read it.
	/// </summary>
	public TokenType[]                          TokenTypes;
	/// <summary>
	/// Insertion order matters, because the first entry is the start rule used by TryParse and
	/// Rule.
	/// </summary>
	public List<NamedRule<XResultUnion, TCursor>> RulesList;
	/// <summary>
	/// Wraps the start rule so that its result value becomes the content of a new XDocument; it is
	/// null while RulesList is null.
	/// </summary>
	public  IRule<XDocument, TCursor>? Rule       => RulesList?.FirstOrDefault() .Select(n => new XDocument(n?.Value));
	/// <summary>
	/// Cache for the Tokenizer property, which creates it on first use.
	/// </summary>
	private Tokenizer?                 _tokenizer = null;
	
	public XmlGrammarImporter()
	{
		// Element names are matched against the table in this order, and the first match wins.
		RuleParsers = new List<RuleHandlerInfo>{
			/// matches a sequence of rules and builds the output
			new RuleHandlerInfo{ Name = "select",           IsExtended = false, Handler = BuildSelectRule           },
			
			/// matches an existing named rule
			new RuleHandlerInfo{ Name = "matchrule",        IsExtended = false, Handler = BuildMatchRuleRule        },
			
			/// matches one of a collection of rules
			new RuleHandlerInfo{ Name = "choice",           IsExtended = false, Handler = BuildChoiceRule           },
			
			/// matches three rules in order, returns the output of the second rule
			new RuleHandlerInfo{ Name = "between",          IsExtended = false, Handler = BuildBetweenRule          },
			
			/// matches an item followed by one or more operator/item pairs, folded from left to right
			new RuleHandlerInfo{ Name = "leftassociativerange", IsExtended=false, Handler = BuildLeftAssociativeRangeRule },
			
			
			/// matches a rule, optionally separated by a second rule, between min and max times
			new RuleHandlerInfo{ Name = "range",   IsExtended = true,  Handler = BuildRangeRule            },
			
			/// matches a collection of rules in any order
			new RuleHandlerInfo{ Name = "unordered",           IsExtended = true,  Handler = BuildUnorderedRule           },
			
			new RuleHandlerInfo{ Name = "eof",              IsExtended = true,  Handler = (n) => BuildEOFRule()},
			new RuleHandlerInfo{ Name = "matchterminal",    IsExtended = true,  Handler = BuildTerminalRule         },
			new RuleHandlerInfo{ Name = "matchterminalattribute",    IsExtended = true,  Handler = BuildMatchTerminalAttributeRule         },
			new RuleHandlerInfo{ Name = "matchterminalcontent",    IsExtended = true,  Handler = BuildMatchTerminalContentRule         },
		};
	}
	
	public void Import(string xml, bool buildForExtensibility = true)
	{
		// Keeping line info lets BuildSelectRule report a line and column when a select element
		// cannot be built.
		var element = XElement.Parse(
			xml,
			LoadOptions.SetLineInfo
		);
		
		Import(element, buildForExtensibility);
	}
	
	public void Import(XElement xml, bool buildForExtensibility = true)
	{
		// New token types are appended after existing ones, so an earlier import's tokens keep
		// their positions.
		TokenTypes = (TokenTypes ?? new TokenType[]{})
					.Concat(xml.Elements("token").Select(BuildTokenType))
					.ToArray();
		
		var sourceRules = xml.Elements("rule").ToList();
		
		// First pass: a placeholder NamedRule with no body is created for each rule name not
		// already known. This lets matchrule resolve names whose bodies are built later, or not
		// yet built at all. Names from an earlier import are skipped here, and their bodies are
		// extended in the second pass.
		var rules       = sourceRules
							.Where(n => RulesList == null || RulesList.Any(r => r.Name == n.Attribute("name").Value) == false)
							.Select(n => new NamedRule<XResultUnion, TCursor>(
								null, 
								n.Attribute("name").Value, 
								null,
								Memoize,
								false // build errors off of their own rule names only
							))
							.ToList();
		
		// Appending preserves the start rule from the first import.
		RulesList = (RulesList == null)
						? rules
						: RulesList
							.Concat(rules)
							.ToList();
		
		// Second pass: fills in the bodies, now that every name resolves to a NamedRule object.
		foreach(var element in sourceRules)
		{
			var rule = RulesList.First(n => n.Name == element.Attribute("name").Value);
			
			// Compared case-insensitively; any value other than true or false leaves the rule's
			// current setting unchanged.
			var memoize = element.Attribute("memoize")?.Value.ToLowerInvariant();
			if(memoize == "true")
			{
				rule.Memoize = true;
			}
			else if(memoize == "false")
			{
				rule.Memoize = false;
			}
			
			var errorBounds = element.Attribute("errorbounds")?.Value.ToLowerInvariant();
			if(errorBounds == "true")
			{
				rule.IsErrorBoundary = true;
			}
			else if(errorBounds == "false")
			{
				rule.IsErrorBoundary = false;
			}
			
			// Each child element of a rule becomes one alternative of that rule.
			var ruleChildRules = element
									.Elements()
									.Select(n => BuildRule(n, false))
									.ToList();
			
			if(ruleChildRules.Any())
			{
				// The rule already has a body from an earlier import. The new alternatives are
				// placed ahead of the old ones, so they come first in the choice list.
				if(rule.Rule is ChoiceRule<XResultUnion, TCursor> existingChoice)
				{
					existingChoice.Rules = ruleChildRules.Concat(existingChoice.Rules).ToList();
				}
				else
				{
					// Even a single alternative is wrapped in a ChoiceRule, so a later import can
					// extend it through the branch above; a rule element with no children keeps a
					// null body.
					rule.Rule  = new ChoiceRule<XResultUnion, TCursor>(ruleChildRules, true);
				}
			}
		}
	}
	
	/// <summary>
	/// Builds one token type. A regex attribute takes precedence over the string attribute, and
	/// skippable and ignorecase count only when they are exactly "true".
	/// </summary>
	private TokenType BuildTokenType(XElement tokenElement)
	{
		var tokenName   = tokenElement.Attribute("name").Value;
		var literal     = tokenElement.Attribute("string")?.Value;
		var regex       = tokenElement.Attribute("regex")?.Value;
		var skip        = tokenElement.Attribute("skippable")?.Value == "true";
		var ignoreCase  = tokenElement.Attribute("ignorecase")?.Value == "true";
		
		Func<string, string>? processor = null;
		// Splits the comma-separated processor names, trimming each and dropping blanks; "string,
		// ,trim" gives ["string", "trim"].
		var processCollection = tokenElement.Attribute("process")
								    ?.Value
								    .Split(',')
								    .Select(n => n.Trim())
								    .Where(n => n != "")
								    .ToArray();
		
		if(processCollection != null)
		{
			// Composes the processors in listed order. For ["string","lowercase"], the first step
			// gives the string processor alone, and the second gives n => lowercase(string(n)). An
			// empty list leaves the processor null, and an unknown name throws a ParserException.
			processor = processCollection.Aggregate(
				null, 
				(Func<string, string>? accumulator, string callbackName) => {
					if(Processors.TryGetValue(callbackName, out var callback) == false)
					{
						throw new ParserException("No token processed defined for: "+ callbackName);
					}
					return accumulator != null ? (n => callback(accumulator(n))) : callback;
				}
			);
		}
		
		
		// Regex tokens are always compiled in multiline mode.
		if(regex != null)
		{
			return TokenType.FromPattern(
				regex, 
				tokenName, 
				skip,
				ignoreCase,
				multiline: true,
				processor
			);
		}
		
		return TokenType.FromString(
			literal, 
			tokenName, 
			skip,
			ignoreCase,
			processor
		);
	}
	
	/// <summary>
	/// The allowExtendedRules argument plays no part in the lookup; an unknown element name throws,
	/// with the element attached for position details.
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildRule(XElement element, bool allowExtendedRules)
	{
		var name   = element.Name.LocalName;
		var info   = RuleParsers.FirstOrDefault(n => n.Name == name);
		if(info == null)
		{
			throw new XmlGrammarImportException("Unhandled rule type: "+ name, element);
		}
		return info.Handler(element);
	}
	
	/// <summary>
	/// Builds output XML from a template. results and bindings are parallel lists: bindings[i] is
	/// the bind name of the i-th child rule, and results[i] is its match. An empty XResultUnion
	/// means nothing was produced, and the caller adds nothing for it.
	/// </summary>
	private XResultUnion BuildOutput(
		XElement outputTemplate,
		List<XResultUnion> results,
		List<string> bindings
	)
	{
		// if="keep"
		// e.g. if="definitions"      == keep results that have bound result named definitions
		// e.g. if="!definitions"     == keep results that do not have bound result named definitions
		var ifBinding = outputTemplate.Attribute("if")?.Value;
		// A binding name that is not found drops the output in both the plain and the "!" form.
		if(ifBinding != null)
		{
			var skipWhenEmpty = true;
			if(ifBinding.StartsWith("!"))
			{
				ifBinding = ifBinding.Substring(1);
				skipWhenEmpty = false;
			}
			var index = bindings.IndexOf(ifBinding);
			if(index == -1)
			{
				return new XResultUnion();
			}
			
			var result = results[index];
			
			// Plain if="x" drops the output when x's Value is an empty enumerable. For if="!x"
			// skipWhenEmpty is false, so the output is dropped when x is anything else, which
			// means it is kept only when x is empty.
			if(
				skipWhenEmpty ==
				(
					(result.Value as IEnumerable<object> != null) 
					&& 
					((result.Value as IEnumerable<object>).Any() == false)
				)
			)
			{
				return new XResultUnion();
			}
		}
		
		var binding = false;
		string? name;
		
		// The name comes from the name attribute, otherwise from the bind-name result. The token
		// literal is used first, then the element's local name, then the first collection item's
		// token literal. A result with none of these throws.
		name = outputTemplate.Attribute("name")?.Value;
		if(name == null)
		{
			var nameBind = outputTemplate.Attribute("bind-name")?.Value;
			if(nameBind != null)
			{
				var index = bindings.IndexOf(nameBind);
				if(index != -1)
				{
					var result = results[index];
					
					if(result.Token != null)
					{
						name = result.Token.Literal;
					}
					else if(result.Element != null)
					{
						name = result.Element.Name.LocalName;
					}
					else if(result.Collection?.FirstOrDefault()?.Token != null)
					{
						name = result.Collection?.FirstOrDefault()?.Token?.Literal;
					}
					else
					{
						throw new XmlGrammarImportException("output trying to bind name from XElement or IEnumerable<XElement>", outputTemplate);
					}
				}
			}
			
			// With no name from the attributes, the template's own tag is used, and binding
			// records this for the flattening check at the end.
			if(name == null)
			{
				name    = outputTemplate.Name.LocalName;
				binding = true;
			}
		}
		
		// value is a literal attribute or comes from bind-value. A form such as
		// bind-value="id/content()" splits at the first "/" into binding id and operation
		// content(). If the binding is unknown, value stays null.
		object? value = outputTemplate.Attribute("value")?.Value;
		if(value == null)
		{
			var valueBind = outputTemplate.Attribute("bind-value")?.Value;
			if(valueBind != null)
			{
				string? operation = null;
				var operationIndex = valueBind.IndexOf("/");
				if(operationIndex != -1)
				{
					operation = valueBind.Substring(operationIndex+1);
					valueBind = valueBind.Substring(0, operationIndex);
				}
				
				var index = bindings.IndexOf(valueBind);
				if(index != -1)
				{
					var result = results[index];
					value = operation switch {
						"content()"             => result.Content,
						"name()"                => result.Name,
						null                    => result.Value,
						_ => throw new XmlGrammarImportException("Unhandled bind-value operation: "+ operation),
					};
					
				}
			}
		}
		
		// XAttribute rejects a null value, so attribute templates need a value or a bind-value
		// that resolves.
		if(outputTemplate.Name.LocalName == "attribute")
		{
			return new XResultUnion(new XAttribute(name, value));
		}
		else if(outputTemplate.Name.LocalName == "foreach")
		{
			// foreach builds the template's children once per item. Items come from the bound
			// result's collection; a single element counts as one item.
			var item        = outputTemplate.Attribute("item")?.Value;
			var bindItems   = outputTemplate.Attribute("bind-items")?.Value;
			
			
			// IndexOf returns the first match, so a name bound more than once resolves to its
			// earliest entry.
			var index = bindings.IndexOf(bindItems);
			if(index != -1)
			{
				var result  = results[index];
				var items   = result.Collection
								?? (result.Element != null ? new List<XResultUnion> { result } : null);
				
				// add a null result onto results as a placeholder
				// add bind item name onto binding names
				results.Add(null);
				// Pushes a temporary slot and name; bindings is the select rule's shared list, so
				// this push and the pop below must stay balanced.
				bindings.Add(item);
				var returnResults = new List<XResultUnion>();
				if(items != null)
				{
					foreach(var subResult in items)
					{
						results[results.Count-1] = subResult;
						// AddRange enumerates the lazy Select right away, while the slot still
						// holds the current item; deferring it would make every item see the last
						// one.
						var subItems = outputTemplate.Elements().Select(e => BuildOutput(e, results, bindings));
						returnResults.AddRange(subItems);
					}
				}
				results.RemoveAt(results.Count-1);
				bindings.RemoveAt(bindings.Count-1);
				
				return new XResultUnion(returnResults);
			}
			else
			{
				return new XResultUnion();
			}
		}
		else if(outputTemplate.Name.LocalName == "outputrange")
		{
			// outputrange joins the items with copies of the template's children between them.
			// Items [a, b, c] with template child <comma/> give a, comma, b, comma, c.
			var bindItems   = outputTemplate.Attribute("bind-items")?.Value;
			
			
			var index = bindings.IndexOf(bindItems);
			if(index != -1)
			{
				var result  = results[index];
				var items   = result.Collection
								?? (result.Element != null ? new List<XResultUnion> { result } : null);
								
				if(items != null)
				{
					var returnResults   = new List<XResultUnion>();
					var first           = true;
					foreach(var subItem in items)
					{
						if(first == false)
						{
							// The copy constructor gives each separator its own node, so no node
							// is attached to two parents.
							var newNodes = outputTemplate.Elements().Select(n => new XResultUnion(new XElement(n))).ToList();
							returnResults.AddRange(newNodes);
						}
						first = false;
						
						// Nested collections are flattened one level into the joined list.
						if(subItem.Collection != null)
						{
							returnResults.AddRange(subItem.Collection);
						}
						else
						{
							returnResults.Add(subItem);
						}
					}
					return new XResultUnion(returnResults);
				}
			}
			
			return new XResultUnion();
		}
		else
		{
			// A null value gives an empty element.
			var element = new XElement(name, value);
			
			// Attributes that control output are consumed here; every other template attribute is
			// copied literally onto the built element.
			foreach(var attr in outputTemplate.Attributes())
			{
				switch(attr.Name.LocalName)
				{
					case "name":
					case "bind-name":
					case "value":
					case "bind-value":
					case "if":
						// ignore
					break;
					
					default:
						element.SetAttributeValue(attr.Name, attr.Value);
					break;
				}
			}
			
			// Text content is used only for leaf templates, and non-empty text replaces any value
			// set from value or bind-value.
			if(!outputTemplate.Elements().Any())
			{
				if(outputTemplate.Value != null && outputTemplate.Value.Length > 0)
				{
					element.Value = outputTemplate.Value;
				}
			}
			else
			{
				// Each child's attribute, element and one level of collection contents are added;
				// empty results add nothing, so dropped if and foreach outputs simply vanish.
				foreach(var child in outputTemplate.Elements())
				{
					var childOut = BuildOutput(child, results, bindings);
					if(childOut.Attribute != null)
					{
						element.Add(childOut.Attribute);
					}
					if(childOut.Element != null)
					{
						element.Add(childOut.Element);
					}
					if(childOut.Collection != null)
					{
						foreach(var childResult in childOut.Collection)
						{
							if(childResult.Attribute != null)
							{
								element.Add(childResult.Attribute);
							}
							if(childResult.Element != null)
							{
								element.Add(childResult.Element);
							}
						}
					}
				}
			}
			
			// A bare <output> template yields its children as a collection instead of an output
			// wrapper, so <output><a/><b/></output> gives [a, b]. An explicit name attribute or
			// any attribute on the result keeps the wrapper.
			if(binding && element.Name.LocalName == "output" && !element.Attributes().Any())
			{
				return new XResultUnion(
					element
						.Elements()
						.Select(n => new XResultUnion(n))
				);
			}
			else
			{
				return new XResultUnion(element);
			}
		}
	}
	
	/// <summary>
	/// Returns the NamedRule object itself, which works even before its body is built; lookup spans
	/// every import so far.
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildMatchRuleRule(XElement source)
	{
		var name = source.Attribute("name")?.Value;
		var result = RulesList.FirstOrDefault(n => n.Name == name);
		
		if(result == null)
		{
			throw new XmlGrammarImportException("matchrule cant find rule '"+ name +"'", source);
		}
		return result;
	}
	
	/// <summary>
	/// Each child element becomes one alternative, kept in document order.
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildChoiceRule(XElement source)
	{
		var list = source
			.Elements()
			.ToList()
			.Select(n => BuildRule(n, true))
			;
		
		return new ChoiceRule<XResultUnion, TCursor>(list, true);
	}
	
	
	/// <summary>
	/// Builds a sequence. Children other than one output element become rules, and the output
	/// template shapes their combined results.
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildSelectRule(XElement source)
	{
		var rules           = new List<IRule<XResultUnion, TCursor>>();
		// Holds one entry per child rule, null for children without bind, so indexes line up with
		// the results list.
		var bindingNames    = new List<string>();
		XElement output = null;
		
		foreach(var element in source.Elements())
		{
			IRule<XResultUnion, TCursor> childRule = null;
			
			if(element.Name.LocalName == "output")
			{
				if(output != null)
				{
					throw new XmlGrammarImportException("only one output allowed per choice", source);
				}
				output = element;
			}
			else
			{
				childRule       = BuildRule(element, true);
			}
			
			if(childRule != null)
			{
				rules.Add(childRule);
				
				var bind            = element.Attribute("bind")?.Value;
				
				bindingNames.Add(bind);
			}
		}
		
		// One child gives that child's result as the only entry of the results list; with no
		// output, the child rule is returned unchanged.
		if(rules.Count == 1)
		{
			var child = rules[0];
			if(output != null)
			{
				return child.Select(result => BuildOutput(output, new List<XResultUnion> { result }, bindingNames));
			}
			else
			{
				return rules[0];
			}
		}
		else if(rules.Count > 1 && output != null)
		{
			// ChainRule supplies each child's result in order, and a fresh list is passed to each
			// BuildOutput call.
			return new ChainRule<XResultUnion, TCursor>(rules, true)
				.Select(results => BuildOutput(output, results.ToList(), bindingNames));
			
		}
		else
		{
			// Zero children, or several children with no output, cannot be built; line info exists
			// only when the XML was parsed with it.
			var posInfo = source is IXmlLineInfo lineInfo && lineInfo.HasLineInfo()
							? $" at line {lineInfo.LineNumber} col {lineInfo.LinePosition}"
							: "";
			throw new XmlGrammarImportException("Failed to build a select rule"+ posInfo +".", source);
		}
	}
	
	/// <summary>
	/// Matches three children in sequence and keeps only the middle result, as in open, body,
	/// close.
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildBetweenRule(XElement betweenElement)
	{
		var children = betweenElement.Elements().ToArray();
		if(children.Length != 3)
		{
			throw new XmlGrammarImportException("betweens must have 3 child elements", betweenElement);
		}
		
		var childRules = children.Select(n => BuildRule(n, true)).ToList();
		
		// The outer results are discarded; the anonymous pair carries the middle value past the
		// third match.
		return childRules[0]
				.SelectMany(_ => childRules[1], (a, middle) => new { a, middle })
				.SelectMany(a => childRules[2], (a, __) => a.middle);
	}
	
	/// <summary>
	/// Expects an item rule and an operator rule. Each operator/item pair wraps the running result,
	/// so a minus b minus c becomes minus(left: minus(left: a, right: b), right: c).
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildLeftAssociativeRangeRule(XElement leftAssociativeRangeElement)
	{
		var args = leftAssociativeRangeElement.Elements().ToArray();
		if(args.Length != 2)
		{
			throw new XmlGrammarImportException("leftassociativeranges must have 2 child elements", leftAssociativeRangeElement);
		}
		
		var itemRule        = BuildRule(args[0], true);
		var operatorRule    = BuildRule(args[1], true);
		
		return XmlGrammarImporter<TCursor>._LeftAssociatedRange(
			itemRule, 
			operatorRule,
			(left, op, right) => {
				// The node name comes from the operator's token literal or element name, or from
				// the first item of its collection.
				var nodeType = op.Token?.Literal ?? op.Element?.Name.LocalName ?? op.Collection?.FirstOrDefault()?.Token?.Literal ?? op.Collection?.FirstOrDefault()?.Element?.Name.LocalName;
				if(nodeType == null)
				{
					throw new XmlGrammarImportException("leftassociativerange operation can't be null");
				}
				
				// The results are stored under left and right child elements of a node named after
				// the operator.
				var node = new XElement(
					nodeType,
					new XElement("left", left.Value),
					new XElement("right", right.Value)
				);
				
				return new XResultUnion(node);
			},
			false
		);
	}
	
	/// <summary>
	/// Generic fold: one item, then a range of operator/item pairs. With passthrough true zero
	/// pairs are allowed and the lone item is returned; with false at least one pair is required.
	/// Given a then [(+,b),(*,c)], the result is func(func(a,+,b),*,c).
	/// </summary>
	public static IRule<TItem, TCursor> _LeftAssociatedRange<TItem, TOperator>(
		IRule<TItem, TCursor>        itemRule,
		IRule<TOperator, TCursor>    operatorRule,
		Func<TItem, TOperator, TItem, TItem>             func,
		bool                    passthrough = true
	) => itemRule.SelectMany(
			left => new RangeRule<KeyValuePair<TOperator, TItem>, TCursor>(
						operatorRule
						.SelectMany(
							operation => itemRule, 
							(TOperator operation, TItem expression) =>
								new KeyValuePair<TOperator, TItem>(operation, expression)
						),
						passthrough ? 0 : 1,
						Int32.MaxValue,
						true
					),
			(left, right) =>
				right.Any() == false
					? left
					: right
						.Aggregate(
							left,
							(a, b) => func(a, b.Key, b.Value)
						)
		);
	
	/// <summary>
	/// A second child acts as the separator between repetitions; the matches are wrapped as one
	/// collection result.
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildRangeRule(XElement rangeElement)
	{
		// A missing or unparsable min becomes 0, and a missing or unparsable max becomes
		// int.MaxValue.
		int min = int.TryParse(rangeElement.Attribute("min")?.Value, out var minValue) ? minValue : 0;
		int max = int.TryParse(rangeElement.Attribute("max")?.Value, out var maxValue) ? maxValue : int.MaxValue;
		
		var args = rangeElement.Elements().ToArray();
		if(args.Length < 1 || args.Length > 2)
		{
			throw new XmlGrammarImportException("ranges must have 1 or 2 child elements", rangeElement);
		}
		
		var rules = args.Select(n => BuildRule(n, true)).ToList();
		var rule = rules.Count switch {
			1 => new RangeRule<XResultUnion, TCursor>(rules[0], min, max, true) as IRule<List<XResultUnion>, TCursor>,
			_ => new RangeWithSeparatorRule<XResultUnion, XResultUnion, TCursor>(rules[0], rules[1], min, max, true),
		};
		
		return rule.Select(collection => new XResultUnion(collection));
	}
	
	/// <summary>
	/// Needs at least one child; the matched results are wrapped as one collection.
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildUnorderedRule(XElement unorderedElement)
	{
		var args = unorderedElement.Elements().ToArray();
		if(args.Length < 1)
		{
			throw new XmlGrammarImportException("unordered must have at least 1 child element", unorderedElement);
		}
		
		var rules = args.Select(n => BuildRule(n, true)).ToList();
		
		return new UnorderedOptionalRangeRule<XResultUnion, TCursor>(rules).Select(collection => new XResultUnion(collection));
	}
	
	/// <summary>
	/// The kind of terminal depends on the cursor type: tokens for Token cursors, element selectors
	/// for XElement cursors, and anything else throws.
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildTerminalRule(XElement element)
	{
		var cursorType  = typeof(TCursor);
		
		if(cursorType == typeof(Token))
		{
			var typeName    = element.Attribute("name")?.Value;
			
			// A missing name, or one that matches no token type, falls back to matching the
			// literal value.
			var type        = typeName == null ? null : TokenTypes.FirstOrDefault(n => n.Name == typeName);
			var value       = element.Attribute("value")?.Value;
			// autoskip is on unless it is exactly "false".
			var skippable   = element.Attribute("autoskip")?.Value != "false";
			var ignoreCase  = element.Attribute("ignorecase")?.Value == "true";
			
			return (type == null ? new TokenRule(value, ignoreCase, skippable)
						: new TokenRule(type, skippable))
								.Select(token => new XResultUnion(token))
					as IRule<XResultUnion, TCursor>;
		}
		else if(cursorType == typeof(XElement))
		{
			// With children, the children are built as a select rule, so they must be one rule, or
			// several rules plus an output.
			var selector    = element.Attribute("value")?.Value;
			IRule<XResultUnion, XElement>?    childRule = null;
			if(element.Elements().Any())
			{
				childRule = BuildSelectRule(element) as IRule<XResultUnion, XElement>;
			}
			
			return (
						childRule != null 
						? new XElementRule<XResultUnion>(selector, childRule, true) as IRule<XResultUnion, XElement>
						: new XSingleElementRule(selector, true).Select(n => new XResultUnion(n))
					)
					as IRule<XResultUnion, TCursor>;
		}
		else
		{
			throw new XmlGrammarImportException("Unhandled terminal type: "+ cursorType.Name);
		}
	}
	
	/// <summary>
	/// Matches the end-of-input token; the rule is typed for Token cursors, so it applies only to
	/// token grammars.
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildEOFRule()
	{
		return new TokenRule(TokenType.TokenEndOfInput, true)
					.Select(token => new XResultUnion(token))
				as IRule<XResultUnion, TCursor>;
	}
	
	/// <summary>
	/// Wraps each match of the attribute name and value in an XResultUnion.
	/// </summary>
	private IRule<XResultUnion, TCursor> BuildMatchTerminalAttributeRule(XElement match)
	{
		// <matchterminalattribute name="attribute name" value="value to match"/>
		
		var name  = match.Attribute("name")?.Value;
		var value = match.Attribute("value")?.Value;
		
		return new XParentAttributeRule(name, value)
					.Select(n => new XResultUnion(n))
				as IRule<XResultUnion, TCursor>;
	}
	
	private IRule<XResultUnion, TCursor> BuildMatchTerminalContentRule(XElement match)
	{
		var value = match.Attribute("value")?.Value;
		
		// The content is wrapped in a Token with only Literal set, so bind-name and
		// leftassociativerange can read it as a token literal.
		return new XParentValueRule(value)
					.Select(n => new XResultUnion(new Token() {
						Literal = n,
					}))
				as IRule<XResultUnion, TCursor>;
	}
	
	#nullable enable
	/// <summary>
	/// Created on first use, and its token list is refreshed when the count differs from
	/// TokenTypes, as happens after a later Import appends tokens.
	/// </summary>
	public Tokenizer? Tokenizer
	{
		get
		{
			if(_tokenizer == null)
			{
				_tokenizer = new Tokenizer(TokenTypes);
			}
			else if(_tokenizer.TokenTypes == null || _tokenizer.TokenTypes.Count != TokenTypes?.Length)
			{
				_tokenizer.TokenTypes = TokenTypes.ToList();
			}
			
			return _tokenizer;
		}
	}
	
	/// <summary>
	/// ToDictionary throws on duplicate keys, so this requires every rule name to be unique.
	/// </summary>
	public Dictionary<string, NamedRule<XResultUnion, TCursor>?>? Rules => RulesList?.ToDictionary(n => n.Name);

	/// <summary>
	/// Parses from the first rule in RulesList, so Import must have run first.
	/// </summary>
	public bool TryParse(ICursor<TCursor> cursor, out XResultUnion? ast, out ErrorMessageList<TCursor>? errorMessages)
	{
		return RulesList
					.FirstOrDefault()
					.TryParse(cursor, out ast, out errorMessages);
	}
	#nullable restore
}
