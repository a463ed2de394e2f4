; load_tortaria.lsp: the LISP loader of the product. Its LISP side is not in this repository;
; this file only stands where the plug-in looks for it, so that 019 loads it into each drawing.
