; hello.asm: a short Z80 program for Brass 2
        .org $8000

start:
        ld hl, message  ; a forward reference
        call count
        jr done
count:
        ld a, 'H'
        inc a
        nop
        ret
done:
        halt
        jp start

message:
        .db "Hello, world!", 0
