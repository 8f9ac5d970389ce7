# The test image of SymbolTests.cs: i386 code and DWARF 4 as if compiled from sym.c
#  1 struct node { struct node *next; int value; };
#  2 struct node head = { &head, 7 };
#  3 unsigned int counter = 41;
#  5 int leaf(int a)
#  6 {
#  7     int b = a + 1;
#  8     return b;
#  9 }
# 10 int main(void)
# 11 {
# 12     return leaf(counter);
# 13 }
# 14 struct rec { int id; unsigned char tag[4]; };
# 15 struct rec *recp = 0;
# 16 float ratio = 1.5f;
# 17 short delta = -2;
# x86_64-linux-gnu-as --32 --gdwarf-4 -o sym.o sym.s
# x86_64-linux-gnu-ld -m elf_i386 -N -Ttext=0x1000 -e main -o sym.elf sym.o
        .intel_syntax noprefix
        .file 1 "sym.c"
        .text
        .globl leaf, main
        .type leaf, @function
leaf:   .loc 1 6
        push ebp
        mov ebp, esp
        sub esp, 4
        .loc 1 7
        mov eax, [ebp+8]
        inc eax
        mov [ebp-4], eax
        .loc 1 8
        mov eax, [ebp-4]
        leave
        ret
        .size leaf, .-leaf
        .type main, @function
main:   .loc 1 11
        push ebp
        mov ebp, esp
        .loc 1 12
        push dword ptr [counter]
        call leaf
        add esp, 4
        .loc 1 13
        pop ebp
        ret
        .size main, .-main
.Ltext_end:
        .data
        .globl head, counter
        .type head, @object
head:   .long head, 7
        .size head, 8
        .type counter, @object
counter: .long 41
        .size counter, 4
        .globl recp, ratio, delta
        .type recp, @object
recp:   .long 0
        .size recp, 4
        .type ratio, @object
ratio:  .long 0x3fc00000
        .size ratio, 4
        .type delta, @object
delta:  .short -2
        .size delta, 2

        .section .debug_abbrev,"",@progbits
        .uleb128 1, 0x11, 1     # compile_unit
        .uleb128 0x03, 0x08, 0x11, 0x01, 0x12, 0x06, 0x10, 0x17, 0, 0
        .uleb128 2, 0x24, 0     # base_type
        .uleb128 0x03, 0x08, 0x0b, 0x0b, 0x3e, 0x0b, 0, 0
        .uleb128 3, 0x13, 1     # structure_type
        .uleb128 0x03, 0x08, 0x0b, 0x0b, 0, 0
        .uleb128 4, 0x0d, 0     # member
        .uleb128 0x03, 0x08, 0x49, 0x13, 0x38, 0x0b, 0, 0
        .uleb128 5, 0x0f, 0     # pointer_type
        .uleb128 0x0b, 0x0b, 0x49, 0x13, 0, 0
        .uleb128 6, 0x34, 0     # variable
        .uleb128 0x03, 0x08, 0x49, 0x13, 0x02, 0x18, 0, 0
        .uleb128 7, 0x2e, 1     # subprogram
        .uleb128 0x03, 0x08, 0x49, 0x13, 0x11, 0x01, 0x12, 0x06, 0x40, 0x18, 0, 0
        .uleb128 8, 0x05, 0     # formal_parameter
        .uleb128 0x03, 0x08, 0x49, 0x13, 0x02, 0x18, 0, 0
        .uleb128 9, 0x01, 1     # array_type
        .uleb128 0x49, 0x13, 0, 0
        .uleb128 10, 0x21, 0    # subrange_type
        .uleb128 0x2f, 0x0b, 0, 0
        .byte 0

        .section .debug_info,"",@progbits
        .long .Linfo_end - .Linfo_start
.Linfo_start:
        .short 4
        .long .debug_abbrev
        .byte 4
        .uleb128 1
        .string "sym.c"
        .long leaf, .Ltext_end - leaf, .debug_line
.Lint:  .uleb128 2
        .string "int"
        .byte 4, 5
.Luint: .uleb128 2
        .string "unsigned int"
        .byte 4, 7
.Lnode: .uleb128 3
        .string "node"
        .byte 8
        .uleb128 4
        .string "next"
        .long .Lptr - .debug_info
        .byte 0
        .uleb128 4
        .string "value"
        .long .Lint - .debug_info
        .byte 4
        .byte 0
.Lptr:  .uleb128 5
        .byte 4
        .long .Lnode - .debug_info
.Luchar: .uleb128 2
        .string "unsigned char"
        .byte 1, 8
.Lrec:  .uleb128 3
        .string "rec"
        .byte 8
        .uleb128 4
        .string "id"
        .long .Lint - .debug_info
        .byte 0
        .uleb128 4
        .string "tag"
        .long .Ltag - .debug_info
        .byte 4
        .byte 0
.Ltag:  .uleb128 9
        .long .Luchar - .debug_info
        .uleb128 10
        .byte 3
        .byte 0
.Lrecp: .uleb128 5
        .byte 4
        .long .Lrec - .debug_info
.Lfloat: .uleb128 2
        .string "float"
        .byte 4, 4
.Lshort: .uleb128 2
        .string "short int"
        .byte 2, 5
        .uleb128 6
        .string "head"
        .long .Lnode - .debug_info
        .uleb128 5
        .byte 3
        .long head
        .uleb128 6
        .string "counter"
        .long .Luint - .debug_info
        .uleb128 5
        .byte 3
        .long counter
        .uleb128 6
        .string "recp"
        .long .Lrecp - .debug_info
        .uleb128 5
        .byte 3
        .long recp
        .uleb128 6
        .string "ratio"
        .long .Lfloat - .debug_info
        .uleb128 5
        .byte 3
        .long ratio
        .uleb128 6
        .string "delta"
        .long .Lshort - .debug_info
        .uleb128 5
        .byte 3
        .long delta
        .uleb128 7
        .string "leaf"
        .long .Lint - .debug_info, leaf, main - leaf
        .uleb128 2
        .byte 0x75, 0          # DW_OP_breg5 (ebp) 0
        .uleb128 8
        .string "a"
        .long .Lint - .debug_info
        .uleb128 2
        .byte 0x91, 8          # DW_OP_fbreg 8
        .uleb128 6
        .string "b"
        .long .Lint - .debug_info
        .uleb128 2
        .byte 0x91, 0x7c       # DW_OP_fbreg -4
        .byte 0
        .uleb128 7
        .string "main"
        .long .Lint - .debug_info, main, .Ltext_end - main
        .uleb128 2
        .byte 0x75, 0
        .byte 0
        .byte 0
.Linfo_end:
