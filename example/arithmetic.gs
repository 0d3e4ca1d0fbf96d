// Arithmetic: numbers, + - * / with * and / binding tighter than + and -, and parentheses.
token Number regex="\d+"
token Space regex="\s+" skippable

rule Start Expression:e EOF -> e;
rule Expression leftassociativerange(Term, choice("+" -> <add/>, "-" -> <subtract/>)) | Term;
rule Term leftassociativerange(Factor, choice("*" -> <multiply/>, "/" -> <divide/>)) | Factor;
rule Factor Number:n -> <number bind-value="n"/> | "(" Expression:e ")" -> e;
